/*
 * Carries the pairing code that the searching panel uses in its handshake.
 */
using SystemMigration.Core;

namespace SystemMigration.Ui
{
    public class SearchingParameter
    {
        public PairingCode PairingCode { get; init; }
    }
}
