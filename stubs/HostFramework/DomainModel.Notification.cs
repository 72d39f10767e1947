// Stand-in for the host's Torritix.SupportAssist.Client.DomainModel.Notification, written from the plug-in's calls.
namespace Torritix.SupportAssist.Client.DomainModel.Notification
{
    public enum ENotificationName { WACOOBE }

    public class BaseCommand;

    public class MessageResponse;

    public class WacNotificationBehavior
    {
        public string? NotificationTypeId { get; set; }
    }
}
