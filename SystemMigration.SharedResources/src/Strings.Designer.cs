namespace SystemMigration.SharedResources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("SystemMigration.SharedResources.Strings", typeof(Strings).Assembly);
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ABOUT_A_MIN_REMAINING {
            get {
                return ResourceManager.GetString("ABOUT_A_MIN_REMAINING", resourceCulture);
            }
        }
        
        public static string ABOUT_HOURX_MINUTEX_REMAINING {
            get {
                return ResourceManager.GetString("ABOUT_HOURX_MINUTEX_REMAINING", resourceCulture);
            }
        }
        
        public static string ABOUT_MINUTEX_REMAINING {
            get {
                return ResourceManager.GetString("ABOUT_MINUTEX_REMAINING", resourceCulture);
            }
        }
        
        public static string ANALYTICS_OPT_IN {
            get {
                return ResourceManager.GetString("ANALYTICS_OPT_IN", resourceCulture);
            }
        }
        
        public static string APPLICATION_NAME {
            get {
                return ResourceManager.GetString("APPLICATION_NAME", resourceCulture);
            }
        }
        
        public static string APPOINTMENTS_FROM_X {
            get {
                return ResourceManager.GetString("APPOINTMENTS_FROM_X", resourceCulture);
            }
        }
        
        public static string AUTOMATICALLY_SEND {
            get {
                return ResourceManager.GetString("AUTOMATICALLY_SEND", resourceCulture);
            }
        }
        
        public static string BEFORE_YOU_BEGIN {
            get {
                return ResourceManager.GetString("BEFORE_YOU_BEGIN", resourceCulture);
            }
        }
        
        public static string BLUETOOTH_LE_NOT_SUPPORTED_MESSAGE {
            get {
                return ResourceManager.GetString("BLUETOOTH_LE_NOT_SUPPORTED_MESSAGE", resourceCulture);
            }
        }
        
        public static string BLUETOOTH_SCANNER_FAILURE_MESSAGE {
            get {
                return ResourceManager.GetString("BLUETOOTH_SCANNER_FAILURE_MESSAGE", resourceCulture);
            }
        }
        
        public static string BOOKMARKS {
            get {
                return ResourceManager.GetString("BOOKMARKS", resourceCulture);
            }
        }
        
        public static string CALENDAR {
            get {
                return ResourceManager.GetString("CALENDAR", resourceCulture);
            }
        }
        
        public static string CALENDAR_SET {
            get {
                return ResourceManager.GetString("CALENDAR_SET", resourceCulture);
            }
        }
        
        public static string CALENDAR_SETS {
            get {
                return ResourceManager.GetString("CALENDAR_SETS", resourceCulture);
            }
        }
        
        public static string CALENDARS_FROM {
            get {
                return ResourceManager.GetString("CALENDARS_FROM", resourceCulture);
            }
        }
        
        public static string CANCEL_TRANSFER {
            get {
                return ResourceManager.GetString("CANCEL_TRANSFER", resourceCulture);
            }
        }
        
        public static string CANT_TRANSFER_MAIL {
            get {
                return ResourceManager.GetString("CANT_TRANSFER_MAIL", resourceCulture);
            }
        }
        
        public static string CHROME {
            get {
                return ResourceManager.GetString("CHROME", resourceCulture);
            }
        }
        
        public static string CLEANING_UP {
            get {
                return ResourceManager.GetString("CLEANING_UP", resourceCulture);
            }
        }
        
        public static string CODE_ENTRY {
            get {
                return ResourceManager.GetString("CODE_ENTRY", resourceCulture);
            }
        }
        
        public static string CODE_ENTRY_HELP {
            get {
                return ResourceManager.GetString("CODE_ENTRY_HELP", resourceCulture);
            }
        }
        
        public static string CODE_ENTRY_HELP_MESSAGE {
            get {
                return ResourceManager.GetString("CODE_ENTRY_HELP_MESSAGE", resourceCulture);
            }
        }
        
        public static string CODE_ENTRY_MESSAGE {
            get {
                return ResourceManager.GetString("CODE_ENTRY_MESSAGE", resourceCulture);
            }
        }
        
        public static string COMPONENT_ERROR_DETAILS {
            get {
                return ResourceManager.GetString("COMPONENT_ERROR_DETAILS", resourceCulture);
            }
        }
        
        public static string COMPONENT_ERROR_DETAILS_SINGULAR {
            get {
                return ResourceManager.GetString("COMPONENT_ERROR_DETAILS_SINGULAR", resourceCulture);
            }
        }
        
        public static string CONNECTING_MESSAGE {
            get {
                return ResourceManager.GetString("CONNECTING_MESSAGE", resourceCulture);
            }
        }
        
        public static string CONNECTING_STATUS_BENCHMARKING {
            get {
                return ResourceManager.GetString("CONNECTING_STATUS_BENCHMARKING", resourceCulture);
            }
        }
        
        public static string CONNECTING_TITLE {
            get {
                return ResourceManager.GetString("CONNECTING_TITLE", resourceCulture);
            }
        }
        
        public static string CONNECTION_FAILED_MESSAGE {
            get {
                return ResourceManager.GetString("CONNECTION_FAILED_MESSAGE", resourceCulture);
            }
        }
        
        public static string CONNECTION_FAILED_TITLE {
            get {
                return ResourceManager.GetString("CONNECTION_FAILED_TITLE", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_ANNIVERSARY {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_ANNIVERSARY", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_ASSISTANT {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_ASSISTANT", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_BIRTHDAY {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_BIRTHDAY", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_BUSINESS_FAX {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_BUSINESS_FAX", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_CHILD {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_CHILD", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_COMPANY {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_COMPANY", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_HOME {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_HOME", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_HOME_FAX {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_HOME_FAX", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_MANAGER {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_MANAGER", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_MOBILE {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_MOBILE", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_OTHER {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_OTHER", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_OTHER_FAX {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_OTHER_FAX", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_PAGER {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_PAGER", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_PARENT {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_PARENT", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_PARTNER {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_PARTNER", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_PERSONAL {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_PERSONAL", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_PRIMARY {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_PRIMARY", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_RADIO {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_RADIO", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_SIBLING {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_SIBLING", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_SPOUSE {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_SPOUSE", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_WEBSITE {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_WEBSITE", resourceCulture);
            }
        }
        
        public static string CONTACT_LABEL_WORK {
            get {
                return ResourceManager.GetString("CONTACT_LABEL_WORK", resourceCulture);
            }
        }
        
        public static string CONTACTS {
            get {
                return ResourceManager.GetString("CONTACTS", resourceCulture);
            }
        }
        
        public static string CONTACTS_FROM_X {
            get {
                return ResourceManager.GetString("CONTACTS_FROM_X", resourceCulture);
            }
        }
        
        public static string CONTINUE_TITLE {
            get {
                return ResourceManager.GetString("CONTINUE_TITLE", resourceCulture);
            }
        }
        
        public static string COPYING_OWNED_COMPONENT {
            get {
                return ResourceManager.GetString("COPYING_OWNED_COMPONENT", resourceCulture);
            }
        }
        
        public static string COPYING_SYSTEM_COMPONENT {
            get {
                return ResourceManager.GetString("COPYING_SYSTEM_COMPONENT", resourceCulture);
            }
        }
        
        public static string COULDNT_FIND_BONJOUR {
            get {
                return ResourceManager.GetString("COULDNT_FIND_BONJOUR", resourceCulture);
            }
        }
        
        public static string CREATING_USER {
            get {
                return ResourceManager.GetString("CREATING_USER", resourceCulture);
            }
        }
        
        public static string CUSTOMIZE {
            get {
                return ResourceManager.GetString("CUSTOMIZE", resourceCulture);
            }
        }
        
        public static string CUSTOMIZING_INITIAL_STATUS {
            get {
                return ResourceManager.GetString("CUSTOMIZING_INITIAL_STATUS", resourceCulture);
            }
        }
        
        public static string CUSTOMIZING_MESSAGE {
            get {
                return ResourceManager.GetString("CUSTOMIZING_MESSAGE", resourceCulture);
            }
        }
        
        public static string DESKTOP {
            get {
                return ResourceManager.GetString("DESKTOP", resourceCulture);
            }
        }
        
        public static string DISABLE_FIREWALL_LINK_TEXT {
            get {
                return ResourceManager.GetString("DISABLE_FIREWALL_LINK_TEXT", resourceCulture);
            }
        }
        
        public static string DISABLE_FIREWALL_URL {
            get {
                return ResourceManager.GetString("DISABLE_FIREWALL_URL", resourceCulture);
            }
        }
        
        public static string DOCUMENTS {
            get {
                return ResourceManager.GetString("DOCUMENTS", resourceCulture);
            }
        }
        
        public static string DONT_QUIT {
            get {
                return ResourceManager.GetString("DONT_QUIT", resourceCulture);
            }
        }
        
        public static string DONT_SEND {
            get {
                return ResourceManager.GetString("DONT_SEND", resourceCulture);
            }
        }
        
        public static string DOWNLOADS {
            get {
                return ResourceManager.GetString("DOWNLOADS", resourceCulture);
            }
        }
        
        public static string EDGE {
            get {
                return ResourceManager.GetString("EDGE", resourceCulture);
            }
        }
        
        public static string EDGEBOOKMARKS {
            get {
                return ResourceManager.GetString("EDGEBOOKMARKS", resourceCulture);
            }
        }
        
        public static string EDGEPLIST {
            get {
                return ResourceManager.GetString("EDGEPLIST", resourceCulture);
            }
        }
        
        public static string ERROR_TITLE {
            get {
                return ResourceManager.GetString("ERROR_TITLE", resourceCulture);
            }
        }
        
        public static string ERROR_TROUBLESHOOTING_LINK_TEXT {
            get {
                return ResourceManager.GetString("ERROR_TROUBLESHOOTING_LINK_TEXT", resourceCulture);
            }
        }
        
        public static string ERROR_TROUBLESHOOTING_TEXT {
            get {
                return ResourceManager.GetString("ERROR_TROUBLESHOOTING_TEXT", resourceCulture);
            }
        }
        
        public static string ERROR_UNSUPPORTED_WINDOWS_VERSION {
            get {
                return ResourceManager.GetString("ERROR_UNSUPPORTED_WINDOWS_VERSION", resourceCulture);
            }
        }
        
        public static string EXIT_FROM_APP {
            get {
                return ResourceManager.GetString("EXIT_FROM_APP", resourceCulture);
            }
        }
        
        public static string FILES_FROM_X {
            get {
                return ResourceManager.GetString("FILES_FROM_X", resourceCulture);
            }
        }
        
        public static string FINAL_SUCCESS {
            get {
                return ResourceManager.GetString("FINAL_SUCCESS", resourceCulture);
            }
        }
        
        public static string FINISH_SETUP_ON_MAC {
            get {
                return ResourceManager.GetString("FINISH_SETUP_ON_MAC", resourceCulture);
            }
        }
        
        public static string FINISHED {
            get {
                return ResourceManager.GetString("FINISHED", resourceCulture);
            }
        }
        
        public static string FIREFOX {
            get {
                return ResourceManager.GetString("FIREFOX", resourceCulture);
            }
        }
        
        public static string FROM_OUTLOOK {
            get {
                return ResourceManager.GetString("FROM_OUTLOOK", resourceCulture);
            }
        }
        
        public static string FROM_OUTLOOK_EXPRESS {
            get {
                return ResourceManager.GetString("FROM_OUTLOOK_EXPRESS", resourceCulture);
            }
        }
        
        public static string FROM_WINDOWS_LIVE_MAIL {
            get {
                return ResourceManager.GetString("FROM_WINDOWS_LIVE_MAIL", resourceCulture);
            }
        }
        
        public static string FROM_WINDOWS_MAIL {
            get {
                return ResourceManager.GetString("FROM_WINDOWS_MAIL", resourceCulture);
            }
        }
        
        public static string GATHERING_TOTAL {
            get {
                return ResourceManager.GetString("GATHERING_TOTAL", resourceCulture);
            }
        }
        
        public static string GATHERING_X {
            get {
                return ResourceManager.GetString("GATHERING_X", resourceCulture);
            }
        }
        
        public static string GENERIC_FATAL_ERROR {
            get {
                return ResourceManager.GetString("GENERIC_FATAL_ERROR", resourceCulture);
            }
        }
        
        public static string GENERIC_PROBLEM {
            get {
                return ResourceManager.GetString("GENERIC_PROBLEM", resourceCulture);
            }
        }
        
        public static string GO_BACK_TITLE {
            get {
                return ResourceManager.GetString("GO_BACK_TITLE", resourceCulture);
            }
        }
        
        public static string HOUR {
            get {
                return ResourceManager.GetString("HOUR", resourceCulture);
            }
        }
        
        public static string HOURS {
            get {
                return ResourceManager.GetString("HOURS", resourceCulture);
            }
        }
        
        public static string IMPORTING_USER_DATA {
            get {
                return ResourceManager.GetString("IMPORTING_USER_DATA", resourceCulture);
            }
        }
        
        public static string INSTALL_FAILED_GENERIC {
            get {
                return ResourceManager.GetString("INSTALL_FAILED_GENERIC", resourceCulture);
            }
        }
        
        public static string INSTALL_SUPPORT_FILES {
            get {
                return ResourceManager.GetString("INSTALL_SUPPORT_FILES", resourceCulture);
            }
        }
        
        public static string ITUNES {
            get {
                return ResourceManager.GetString("ITUNES", resourceCulture);
            }
        }
        
        public static string LEGACY_PAIRING {
            get {
                return ResourceManager.GetString("LEGACY_PAIRING", resourceCulture);
            }
        }
        
        public static string LEGACY_PAIRING_MESSAGE {
            get {
                return ResourceManager.GetString("LEGACY_PAIRING_MESSAGE", resourceCulture);
            }
        }
        
        public static string LIBRARY_LOAD_ERROR {
            get {
                return ResourceManager.GetString("LIBRARY_LOAD_ERROR", resourceCulture);
            }
        }
        
        public static string LIST_DELIMITER {
            get {
                return ResourceManager.GetString("LIST_DELIMITER", resourceCulture);
            }
        }
        
        public static string LOST_PAIRED_MAC_MESSAGE {
            get {
                return ResourceManager.GetString("LOST_PAIRED_MAC_MESSAGE", resourceCulture);
            }
        }
        
        public static string LOST_PAIRED_MAC_TITLE {
            get {
                return ResourceManager.GetString("LOST_PAIRED_MAC_TITLE", resourceCulture);
            }
        }
        
        public static string MAIL_ACCOUNT {
            get {
                return ResourceManager.GetString("MAIL_ACCOUNT", resourceCulture);
            }
        }
        
        public static string MAIL_ACCOUNTS {
            get {
                return ResourceManager.GetString("MAIL_ACCOUNTS", resourceCulture);
            }
        }
        
        public static string MAIL_FROM_X {
            get {
                return ResourceManager.GetString("MAIL_FROM_X", resourceCulture);
            }
        }
        
        public static string MEDIA_FROM_X {
            get {
                return ResourceManager.GetString("MEDIA_FROM_X", resourceCulture);
            }
        }
        
        public static string MIGRATED_SUCCESSFULLY {
            get {
                return ResourceManager.GetString("MIGRATED_SUCCESSFULLY", resourceCulture);
            }
        }
        
        public static string MIGRATED_WITH_ERROR {
            get {
                return ResourceManager.GetString("MIGRATED_WITH_ERROR", resourceCulture);
            }
        }
        
        public static string MIGRATING {
            get {
                return ResourceManager.GetString("MIGRATING", resourceCulture);
            }
        }
        
        public static string MIGRATING_INITIAL_STATUS {
            get {
                return ResourceManager.GetString("MIGRATING_INITIAL_STATUS", resourceCulture);
            }
        }
        
        public static string MIGRATING_MESSAGE {
            get {
                return ResourceManager.GetString("MIGRATING_MESSAGE", resourceCulture);
            }
        }
        
        public static string MIGRATION_ASSISTANT {
            get {
                return ResourceManager.GetString("MIGRATION_ASSISTANT", resourceCulture);
            }
        }
        
        public static string MINUTE {
            get {
                return ResourceManager.GetString("MINUTE", resourceCulture);
            }
        }
        
        public static string MINUTES {
            get {
                return ResourceManager.GetString("MINUTES", resourceCulture);
            }
        }
        
        public static string MOVIES {
            get {
                return ResourceManager.GetString("MOVIES", resourceCulture);
            }
        }
        
        public static string MUSIC {
            get {
                return ResourceManager.GetString("MUSIC", resourceCulture);
            }
        }
        
        public static string NO_NAME {
            get {
                return ResourceManager.GetString("NO_NAME", resourceCulture);
            }
        }
        
        public static string OK {
            get {
                return ResourceManager.GetString("OK", resourceCulture);
            }
        }
        
        public static string ONEINSTANCE {
            get {
                return ResourceManager.GetString("ONEINSTANCE", resourceCulture);
            }
        }
        
        public static string OTHER_FILES {
            get {
                return ResourceManager.GetString("OTHER_FILES", resourceCulture);
            }
        }
        
        public static string OTHER_FILES_FROM_X {
            get {
                return ResourceManager.GetString("OTHER_FILES_FROM_X", resourceCulture);
            }
        }
        
        public static string OTHER_MESSAGES {
            get {
                return ResourceManager.GetString("OTHER_MESSAGES", resourceCulture);
            }
        }
        
        public static string OUTLOOK {
            get {
                return ResourceManager.GetString("OUTLOOK", resourceCulture);
            }
        }
        
        public static string OUTLOOK_EXPRESS {
            get {
                return ResourceManager.GetString("OUTLOOK_EXPRESS", resourceCulture);
            }
        }
        
        public static string OUTLOOK_PERMISSION_REQUEST {
            get {
                return ResourceManager.GetString("OUTLOOK_PERMISSION_REQUEST", resourceCulture);
            }
        }
        
        public static string PAIRING_FAILED_GENERIC_ERROR {
            get {
                return ResourceManager.GetString("PAIRING_FAILED_GENERIC_ERROR", resourceCulture);
            }
        }
        
        public static string PAIRING_FAILED_INVALID_CODE {
            get {
                return ResourceManager.GetString("PAIRING_FAILED_INVALID_CODE", resourceCulture);
            }
        }
        
        public static string PAIRING_HINT_FIREWALL_BLOCKED {
            get {
                return ResourceManager.GetString("PAIRING_HINT_FIREWALL_BLOCKED", resourceCulture);
            }
        }
        
        public static string PAIRING_HINT_FIREWALL_ENABLED {
            get {
                return ResourceManager.GetString("PAIRING_HINT_FIREWALL_ENABLED", resourceCulture);
            }
        }
        
        public static string PAIRING_HINT_MAC_NEARBY {
            get {
                return ResourceManager.GetString("PAIRING_HINT_MAC_NEARBY", resourceCulture);
            }
        }
        
        public static string PAIRING_STATUS_CONNECTING {
            get {
                return ResourceManager.GetString("PAIRING_STATUS_CONNECTING", resourceCulture);
            }
        }
        
        public static string PAIRING_STATUS_SEARCHING {
            get {
                return ResourceManager.GetString("PAIRING_STATUS_SEARCHING", resourceCulture);
            }
        }
        
        public static string PAIRING_STATUS_SETTING_UP_NETWORK {
            get {
                return ResourceManager.GetString("PAIRING_STATUS_SETTING_UP_NETWORK", resourceCulture);
            }
        }
        
        public static string PAIRING_TIMED_OUT {
            get {
                return ResourceManager.GetString("PAIRING_TIMED_OUT", resourceCulture);
            }
        }
        
        public static string PEOPLE {
            get {
                return ResourceManager.GetString("PEOPLE", resourceCulture);
            }
        }
        
        public static string PICTURES {
            get {
                return ResourceManager.GetString("PICTURES", resourceCulture);
            }
        }
        
        public static string PRIVACY_URL {
            get {
                return ResourceManager.GetString("PRIVACY_URL", resourceCulture);
            }
        }
        
        public static string PROFILING_MESSAGE {
            get {
                return ResourceManager.GetString("PROFILING_MESSAGE", resourceCulture);
            }
        }
        
        public static string PROFILING_TITLE {
            get {
                return ResourceManager.GetString("PROFILING_TITLE", resourceCulture);
            }
        }
        
        public static string QUIT {
            get {
                return ResourceManager.GetString("QUIT", resourceCulture);
            }
        }
        
        public static string QUIT_APPS_CONFIRMATION_MESSAGE {
            get {
                return ResourceManager.GetString("QUIT_APPS_CONFIRMATION_MESSAGE", resourceCulture);
            }
        }
        
        public static string QUIT_APPS_CONFIRMATION_TITLE {
            get {
                return ResourceManager.GetString("QUIT_APPS_CONFIRMATION_TITLE", resourceCulture);
            }
        }
        
        public static string QUIT_APPS_TOP_MESSAGE {
            get {
                return ResourceManager.GetString("QUIT_APPS_TOP_MESSAGE", resourceCulture);
            }
        }
        
        public static string QUIT_CONFIRMATION_MESSAGE {
            get {
                return ResourceManager.GetString("QUIT_CONFIRMATION_MESSAGE", resourceCulture);
            }
        }
        
        public static string QUIT_CONFIRMATION_TITLE {
            get {
                return ResourceManager.GetString("QUIT_CONFIRMATION_TITLE", resourceCulture);
            }
        }
        
        public static string QUIT_OTHER_APPS {
            get {
                return ResourceManager.GetString("QUIT_OTHER_APPS", resourceCulture);
            }
        }
        
        public static string QUIT_TITLE {
            get {
                return ResourceManager.GetString("QUIT_TITLE", resourceCulture);
            }
        }
        
        public static string READY_TO_MIGRATE {
            get {
                return ResourceManager.GetString("READY_TO_MIGRATE", resourceCulture);
            }
        }
        
        public static string RECONNECTING_ACCESS_POINT_HINT {
            get {
                return ResourceManager.GetString("RECONNECTING_ACCESS_POINT_HINT", resourceCulture);
            }
        }
        
        public static string RECONNECTING_MESSAGE {
            get {
                return ResourceManager.GetString("RECONNECTING_MESSAGE", resourceCulture);
            }
        }
        
        public static string RECONNECTING_TITLE {
            get {
                return ResourceManager.GetString("RECONNECTING_TITLE", resourceCulture);
            }
        }
        
        public static string SAFARI {
            get {
                return ResourceManager.GetString("SAFARI", resourceCulture);
            }
        }
        
        public static string SEARCHING {
            get {
                return ResourceManager.GetString("SEARCHING", resourceCulture);
            }
        }
        
        public static string SEARCHING_MESSAGE {
            get {
                return ResourceManager.GetString("SEARCHING_MESSAGE", resourceCulture);
            }
        }
        
        public static string SEARCHING_WLAN_DETAILS_FORMAT {
            get {
                return ResourceManager.GetString("SEARCHING_WLAN_DETAILS_FORMAT", resourceCulture);
            }
        }
        
        public static string SEND_APP_USAGE {
            get {
                return ResourceManager.GetString("SEND_APP_USAGE", resourceCulture);
            }
        }
        
        public static string SETTINGS {
            get {
                return ResourceManager.GetString("SETTINGS", resourceCulture);
            }
        }
        
        public static string SHARED_FILES {
            get {
                return ResourceManager.GetString("SHARED_FILES", resourceCulture);
            }
        }
        
        public static string SHOVING_OWNED_FILES {
            get {
                return ResourceManager.GetString("SHOVING_OWNED_FILES", resourceCulture);
            }
        }
        
        public static string SHOVING_SHARED_FILES {
            get {
                return ResourceManager.GetString("SHOVING_SHARED_FILES", resourceCulture);
            }
        }
        
        public static string SIZING_X {
            get {
                return ResourceManager.GetString("SIZING_X", resourceCulture);
            }
        }
        
        public static string SOMEONES_SOMETHING {
            get {
                return ResourceManager.GetString("SOMEONES_SOMETHING", resourceCulture);
            }
        }
        
        public static string STARTING {
            get {
                return ResourceManager.GetString("STARTING", resourceCulture);
            }
        }
        
        public static string TASKS {
            get {
                return ResourceManager.GetString("TASKS", resourceCulture);
            }
        }
        
        public static string TASKS_FROM_X {
            get {
                return ResourceManager.GetString("TASKS_FROM_X", resourceCulture);
            }
        }
        
        public static string UPDATE_BUTTON {
            get {
                return ResourceManager.GetString("UPDATE_BUTTON", resourceCulture);
            }
        }
        
        public static string UPDATE_MESSAGE {
            get {
                return ResourceManager.GetString("UPDATE_MESSAGE", resourceCulture);
            }
        }
        
        public static string UPDATE_TITLE {
            get {
                return ResourceManager.GetString("UPDATE_TITLE", resourceCulture);
            }
        }
        
        public static string USER_CANCELLED {
            get {
                return ResourceManager.GetString("USER_CANCELLED", resourceCulture);
            }
        }
        
        public static string VERSION_MISMATCH_MESSAGE {
            get {
                return ResourceManager.GetString("VERSION_MISMATCH_MESSAGE", resourceCulture);
            }
        }
        
        public static string VERSION_MISMATCH_TITLE {
            get {
                return ResourceManager.GetString("VERSION_MISMATCH_TITLE", resourceCulture);
            }
        }
        
        public static string WARN_AC_POWER {
            get {
                return ResourceManager.GetString("WARN_AC_POWER", resourceCulture);
            }
        }
        
        public static string WARN_AUTO_UPDATES {
            get {
                return ResourceManager.GetString("WARN_AUTO_UPDATES", resourceCulture);
            }
        }
        
        public static string WARN_BONJOUR {
            get {
                return ResourceManager.GetString("WARN_BONJOUR", resourceCulture);
            }
        }
        
        public static string WARN_FIREWALL {
            get {
                return ResourceManager.GetString("WARN_FIREWALL", resourceCulture);
            }
        }

        public static string WARN_NO_INTERNET {
            get {
                return ResourceManager.GetString("WARN_NO_INTERNET", resourceCulture);
            }
        }

        public static string WELCOME {
            get {
                return ResourceManager.GetString("WELCOME", resourceCulture);
            }
        }
        
        public static string WELCOME_BULLET1_HEADER {
            get {
                return ResourceManager.GetString("WELCOME_BULLET1_HEADER", resourceCulture);
            }
        }
        
        public static string WELCOME_BULLET1_MESSAGE {
            get {
                return ResourceManager.GetString("WELCOME_BULLET1_MESSAGE", resourceCulture);
            }
        }
        
        public static string WELCOME_BULLET2_HEADER {
            get {
                return ResourceManager.GetString("WELCOME_BULLET2_HEADER", resourceCulture);
            }
        }
        
        public static string WELCOME_BULLET2_MESSAGE {
            get {
                return ResourceManager.GetString("WELCOME_BULLET2_MESSAGE", resourceCulture);
            }
        }
        
        public static string WELCOME_BULLET3_HEADER {
            get {
                return ResourceManager.GetString("WELCOME_BULLET3_HEADER", resourceCulture);
            }
        }
        
        public static string WELCOME_BULLET3_MESSAGE {
            get {
                return ResourceManager.GetString("WELCOME_BULLET3_MESSAGE", resourceCulture);
            }
        }
        
        public static string WELCOME_MESSAGE {
            get {
                return ResourceManager.GetString("WELCOME_MESSAGE", resourceCulture);
            }
        }
        
        public static string WIFI_UNAVAILABLE_MESSAGE {
            get {
                return ResourceManager.GetString("WIFI_UNAVAILABLE_MESSAGE", resourceCulture);
            }
        }
        
        public static string WINDOWS {
            get {
                return ResourceManager.GetString("WINDOWS", resourceCulture);
            }
        }
        
        public static string WINDOWS_CALENDAR {
            get {
                return ResourceManager.GetString("WINDOWS_CALENDAR", resourceCulture);
            }
        }
        
        public static string WINDOWS_LIVE_MAIL {
            get {
                return ResourceManager.GetString("WINDOWS_LIVE_MAIL", resourceCulture);
            }
        }
        
        public static string WINDOWS_MAIL {
            get {
                return ResourceManager.GetString("WINDOWS_MAIL", resourceCulture);
            }
        }
    }
}
