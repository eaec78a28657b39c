namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// The default action to take if the action rock doesn't have one
    /// of the pre-defined fields to describe it. We just ignore it.
    /// </summary>
    internal class UnknownAction : Action
    {
        public static Action FromPayload( object payload )
        {
            return new UnknownAction();
        }

        private UnknownAction()
        {
        }

        public override long SendResultOnStream( IMuxerStream stream )
        {
            return SendResultOnStream( stream, CreateResult( Result.Failed, null ) );
        }
    }
}
