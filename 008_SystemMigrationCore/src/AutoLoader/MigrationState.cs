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
    }
}
