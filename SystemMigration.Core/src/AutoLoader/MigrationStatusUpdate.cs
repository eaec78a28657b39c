using System.Collections.Generic;

namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// A status update the target sends in a Delegate action (103):
    /// {
    ///     pluginName = stringvalue,
    ///     delegateId = stringvalue,
    ///     payloadData = {
    ///         state = intvalue (MigrationState),
    ///         hardwareModel = stringvalue,
    ///         percentComplete = realvalue (0 to 1),
    ///         statusKey = stringvalue (a Strings resource key),
    ///         statusArguments = [ values for the key's format; an integer is a component id ],
    ///         minutesRemaining = realvalue
    ///     }
    /// }
    /// Every field is optional.
    /// </summary>
    public class MigrationStatusUpdate
    {
        public const string PayloadDataKey = "payloadData";
        public const string StateKey = "state";
        public const string HardwareModelKey = "hardwareModel";
        public const string PercentCompleteKey = "percentComplete";
        public const string StatusKeyKey = "statusKey";
        public const string StatusArgumentsKey = "statusArguments";
        public const string MinutesRemainingKey = "minutesRemaining";

        public MigrationState State { get; private init; }
        public string TargetHardwareModel { get; private init; }
        public double? PercentComplete { get; private init; }
        public string StatusKey { get; private init; }
        public object[] StatusArguments { get; private init; }
        public double? MinutesRemaining { get; private init; }

        public static MigrationStatusUpdate FromDictionary( Dictionary<string, object> dictionary )
        {
            var data = dictionary?.GetValueOrDefault( PayloadDataKey ) as Dictionary<string, object> ?? new Dictionary<string, object>();

            return new MigrationStatusUpdate
            {
                State = data.GetValueOrDefault( StateKey ) is long state ? (MigrationState) state : MigrationState.NotStarted,
                TargetHardwareModel = data.GetValueOrDefault( HardwareModelKey ) as string,
                PercentComplete = Number( data.GetValueOrDefault( PercentCompleteKey ) ),
                StatusKey = data.GetValueOrDefault( StatusKeyKey ) as string,
                StatusArguments = data.GetValueOrDefault( StatusArgumentsKey ) as object[],
                MinutesRemaining = Number( data.GetValueOrDefault( MinutesRemainingKey ) ),
            };
        }

        private static double? Number( object value )
        {
            return value switch
            {
                double real => real,
                long integer => integer,
                _ => null
            };
        }
    }
}
