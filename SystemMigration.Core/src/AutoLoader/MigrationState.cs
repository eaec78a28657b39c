using Microsoft.Win32;
using DrasaZa;
using SystemMigration.Core.AutoLoader.Actions;
using SystemMigration.Core.Archives;
using SystemMigration.Core.Components;
using System.Security.Cryptography.X509Certificates;

namespace SystemMigration.Core.AutoLoader
{
    /// <summary>
    /// Stages of a migration as seen from this machine.
    /// </summary>
    public enum MigrationState
    {
        Started,                    //Target has indicated it is ready to migrate    
        InProgress,                 //Components are being migrated
        Cancelled,                  //Migration was cancelled
        Finished,                   //Migration result to coccon has been sent        
        FinishedWithError,          //Migration result to coccon has been sent with an error message
        /// <summary>
        /// Also a failure state, raised when the target's hardware info is missing.
        /// </summary>
        TargetHardwareInfo,         //Could not obtain target's hardware info for benchmarking
        MigratingApps,              //Applications are being migrated
        FinishedWithWarnings,       //Migration result has been sent with warnings

        // The names the target and the wizard use; a name that means the same state shares its value,
        // so each final state the target sends ends the migration for the server and the wizard alike.
        NotStarted = Started,
        Migrating = InProgress,
        Canceled = Cancelled,
        FinishedWithErrors = FinishedWithError,
        CompletedSuccessfully = Finished,
        CompletedWithIssues = FinishedWithWarnings,
        Failed = FinishedWithError,
    }
}
