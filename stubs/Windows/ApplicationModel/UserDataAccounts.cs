// Stands in for WinRT Windows.ApplicationModel.UserDataAccounts: the user's accounts, kept in memory
// for this process, created and found the way a Windows app does (CreateAccountAsync, FindAccountsAsync,
// FindEmailMailboxesAsync; mailboxes join an account through EmailStore.CreateMailboxAsync).
using Windows.ApplicationModel.Email;
using Windows.Foundation;

namespace Windows.ApplicationModel.UserDataAccounts
{
    public enum UserDataAccountStoreAccessType
    {
        AllAccountsReadOnly = 0,
        AppAccountsReadWrite = 1,
    }

    public static class UserDataAccountManager
    {
        internal static readonly UserDataAccountStore Store = new();

        /// <summary>
        /// The access type is ignored here, and every call gets the same shared store; on Windows a
        /// store requested as AllAccountsReadOnly cannot create accounts.
        /// </summary>
        public static IAsyncOperation<UserDataAccountStore> RequestStoreAsync(UserDataAccountStoreAccessType storeAccessType) => AsyncInfo.Run(() => Store);
    }

    public sealed class UserDataAccountStore
    {
        private readonly List<UserDataAccount> _accounts = new();

        internal UserDataAccountStore()
        {
        }

        public IAsyncOperation<UserDataAccount> CreateAccountAsync(string userDisplayName)
            => AsyncInfo.Run(() =>
            {
                lock (_accounts)
                {
                    var account = new UserDataAccount { Id = (_accounts.Count + 1).ToString(), UserDisplayName = userDisplayName };
                    _accounts.Add(account);
                    return account;
                }
            });

        public IAsyncOperation<IReadOnlyList<UserDataAccount>> FindAccountsAsync()
            => AsyncInfo.Run<IReadOnlyList<UserDataAccount>>(() => { lock (_accounts) return _accounts.ToList(); });

        internal UserDataAccount Find(string id)
        {
            lock (_accounts) return _accounts.First(a => a.Id == id);
        }
    }

    public sealed class UserDataAccount
    {
        internal readonly List<EmailMailbox> Mailboxes = new();

        internal UserDataAccount()
        {
        }

        public string Id { get; internal init; } = "";
        public string DisplayName { get; set; } = "";
        public string UserDisplayName { get; set; } = "";

        public IAsyncOperation<IReadOnlyList<EmailMailbox>> FindEmailMailboxesAsync()
            => AsyncInfo.Run<IReadOnlyList<EmailMailbox>>(() => { lock (Mailboxes) return Mailboxes.ToList(); });
    }
}
