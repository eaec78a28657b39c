/*
 * ForError records this exception's message verbatim in place of its type name.
 */
using System;

namespace SystemMigration.Analytics
{
    public class PrivacyFriendlyException : Exception {
        public PrivacyFriendlyException(string privacyFriendlyMessage) : base(privacyFriendlyMessage) { 
        }
    }
}
