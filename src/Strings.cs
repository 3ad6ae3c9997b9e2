/*
 * Fixed texts and names that HaConnection reads: the messages it shows, the wizard's four actions
 * and the names of Home Assistant's REST API and automation config. Paths are relative to
 * HaConnection.BaseUri, which already ends in the API path.
 */

public static class Strings
{
    public static class HomeAssistant
    {
        public const string InvalidAddress = "Enter the Home Assistant address, such as http://homeassistant.local:8123.";
        public const string CleartextPublicAddress = "Use https for a Home Assistant address outside the local network.";
        public const string BearerScheme = "Bearer";
        public const string LocalZoneSuffix = ".local";
        public const string GetMethod = "GET";
        public const string InvalidToken = "Home Assistant did not accept the access token.";
        public const string TokenForbidden = "The access token is not allowed to do this.";
        public const string TargetNotFound = "Home Assistant does not know this item.";
        public const string HomeAssistantRejected = "Home Assistant answered with status ";
        public const string RejectedSuffix = ".";
        /// <summary>
        /// Notify services of the companion app start with this; PhoneTargets puts
        /// NotifyServicePrefix in front, so each result is a whole action name.
        /// </summary>
        public const string MobileNotificationPrefix = "mobile_app_";
        public const string NotifyServicePrefix = Backend.NetConstants.NotifyDomain + ".";
        public const string CreatedWithoutWebhook = "The automation was saved without its webhook trigger.";
        public const string EntityTimeout = "Home Assistant did not show the new automation in time.";
        public const string WebhookStatusSuffix = ".";
    }

    public static class Main
    {
        /// <summary>
        /// The wizard's four actions. The toggle and service actions are the entity domains that
        /// Entities offers, so a target starts with the action and a dot.
        /// </summary>
        public const string PersistentAction = "persistent_notification";
        public const string ToggleAction = "input_boolean";
        public const string ServiceAction = "binary_sensor";
        public const string PhoneAction = Backend.NetConstants.NotifyDomain;
        public const string AutomationIdPrefix = "process_alert_";
        public const string AutomationIdSuffix = "_webhook";
        /// <summary>
        /// What HaConnection reads as last_triggered for an automation that has never run.
        /// </summary>
        public const string NotTriggered = "";
    }

    public static class Automation
    {
        public const string PersistentService = Main.PersistentAction + ".create";
        public const string NotificationTitle = "Process Alert";
        public const string NotificationId = "process_alert";
        public const string EntityServiceSuffix = ".turn_on";
        public const string Alias = "Process Alert";
        public const string Description = "Raised by Process Alert when a watched process stops.";
        public const string Mode = "queued";
        public const string WebhookTrigger = "webhook";
        public const string DeliveryTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public const string CannotRead = "The automation could not be read.";
        public const string StaleReplay = "The automation no longer uses this webhook.";
    }

    public static class Notifications
    {
        public const string WebhookProbe = "Process Alert test";
        public const string WebhookRejectedPrefix = "The webhook answered with status ";
        public const string TargetNotOnPrefix = "The automation ran, but the ";
        public const string TargetNotOnSuffix = " target did not turn on.";
    }
}

namespace Backend
{
    public static class NetConstants
    {
        public const string ApiPath = "/api/";
        public const string PostMethod = "POST";
        public const string JsonContentType = "application/json";
        /// <summary>
        /// The API root itself, which answers only when the address and token are right.
        /// </summary>
        public const string CheckPath = "";
        public const string StatesPath = "states";
        public const string EntityStatePath = "states/";
        public const string ServiceListPath = "services";
        public const string AutomationConfigPath = "config/automation/config/";
        public const string ReloadPath = "services/automation/reload";
        public const string AutomationTurnOnPath = "services/automation/turn_on";
        public const string InputBooleanDomain = Strings.Main.ToggleAction + ".";
        public const string BinarySensorDomain = Strings.Main.ServiceAction + ".";
        public const string NotifyDomain = "notify";
        public const string EntityIdField = "entity_id";
        public const string StateField = "state";
        public const string StateOn = "on";
        public const string AttributesField = "attributes";
        public const string IdField = "id";
        public const string LastTriggeredField = "last_triggered";
        public const string ServiceDomainField = "domain";
        public const string ServicesField = "services";
        /// <summary>
        /// Not "id": the config API keeps the id that the path names there.
        /// </summary>
        public const string UniqueIdField = "unique_id";
        public const string TriggersField = "triggers";
        public const string LegacyTriggerField = "trigger";
        public const string WebhookIdField = "webhook_id";
        public const string ActionsArrayField = "actions";
        public const string LegacyActionField = "action";
        public const string DataField = "data";
        public const string MessageField = "message";
    }
}
