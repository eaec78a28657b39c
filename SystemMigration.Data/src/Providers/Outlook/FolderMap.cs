using System;
using System.Collections.Generic;
using System.Linq;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace SystemMigration.Data.Providers.Outlook
{
        /// <summary>
        /// Groups every folder under an account's delivery store by its default item type; it holds
        /// COM references until CleanUp runs.
        /// </summary>
        internal class FolderMap
        {
                private readonly IDictionary<OutlookInterop.OlItemType, List<OutlookInterop.MAPIFolder>> _map;

                public OutlookInterop.Account Account { get; }

                public int Count
                    => _map.Sum(m => m.Value.Count);

                private FolderMap(OutlookInterop.Account account, IDictionary<OutlookInterop.OlItemType, List<OutlookInterop.MAPIFolder>> map)
                {
                    Account = account;
                    _map = map;
                }

                public List<OutlookInterop.MAPIFolder> GetFoldersForItemsOfType(OutlookInterop.OlItemType itemType)
                    => _map[itemType];

                public static FolderMap FromAccount(OutlookInterop.Account account, bool excludeCloudFolders)
                {
                    // Every item type gets an empty list up front, so GetFoldersForItemsOfType
                    // never throws for a valid enum value.
                    var map = Enum.GetValues(typeof(OutlookInterop.OlItemType)).Cast<OutlookInterop.OlItemType>().ToDictionary(key => key, value => new List<OutlookInterop.MAPIFolder>());

                    MapSubfolders(account.DeliveryStore.GetRootFolder(), map, excludeCloudFolders);

                    return new FolderMap(account, map);
                }

                private static void MapSubfolders(OutlookInterop.MAPIFolder folder, IDictionary<OutlookInterop.OlItemType, List<OutlookInterop.MAPIFolder>> map, bool excludeCloudFolders)
                {
                    // Walks the tree depth-first; when a cloud folder is skipped, its whole
                    // subtree is skipped too.
                    foreach (OutlookInterop.Folder subfolder in folder.Folders)
                    {
                        if (excludeCloudFolders && IsCloudFolder(subfolder))
                        {
                            // Not mapped, so CleanUp won't see it: released here.
                            Util.ReleaseComObject(subfolder);
                            continue;
                        }

                        map[subfolder.DefaultItemType].Add(subfolder);

                        MapSubfolders(subfolder, map, excludeCloudFolders);
                    }
                }

                private static bool IsCloudFolder(OutlookInterop.MAPIFolder folder)
                {
                    try
                    {
                        // A folder is treated as cloud-only when this property exists on it.
                        const string cloudItemIdTag = "http://schemas.microsoft.com/mapi/proptag/0x0E230003";

                        folder.PropertyAccessor.GetProperty(cloudItemIdTag);

                        return true;
                    }
                    catch (System.Runtime.InteropServices.COMException comException) when (comException.ErrorCode == -2147221233)
                    {
                        return false;
                    }
                }

                /// <summary>
                /// Releases the account and every mapped folder; the map must not be used after
                /// this.
                /// </summary>
                internal void CleanUp()
                {
                    Util.ReleaseComObject(Account);

                    foreach (var folder in _map.Values.SelectMany(m => m))
                    {
                        Util.ReleaseComObject(folder);
                    }
                }
        }
}
