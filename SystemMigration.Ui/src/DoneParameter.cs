/*
 * Carries the migration's final state and the target hardware model into DoneViewModel.
 */
using SystemMigration.Core.AutoLoader;

namespace SystemMigration.Ui
{
    public class DoneParameter
    {
        public MigrationState FinalState { get; init; }
        public string TargetHardwareModel { get; init; }
    }
}
