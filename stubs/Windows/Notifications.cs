// Stand-in for the Windows notification listener: toast N is STUB_NOTIFICATIONS_DIR/N.txt, a text a line.
namespace Windows.UI.Notifications.Management
{
    public enum UserNotificationListenerAccessStatus { Allowed, Denied }

    public sealed class UserNotificationListener
    {
        private static string? Folder => Environment.GetEnvironmentVariable("STUB_NOTIFICATIONS_DIR");

        public static UserNotificationListener Current { get; } = new();

        /// <summary>
        /// Access is Allowed exactly when the folder exists, unlike Windows, where it follows the
        /// user's consent.
        /// </summary>
        public Task<UserNotificationListenerAccessStatus> RequestAccessAsync() => Task.FromResult(
            Directory.Exists(Folder) ? UserNotificationListenerAccessStatus.Allowed : UserNotificationListenerAccessStatus.Denied);

        /// <summary>
        /// The kinds argument is ignored here; Windows filters by it.
        /// </summary>
        public Task<IReadOnlyList<UserNotification>> GetNotificationsAsync(NotificationKinds kinds) =>
            Task.FromResult<IReadOnlyList<UserNotification>>(Directory.GetFiles(Folder!, "*.txt")
                .Select(path => new UserNotification(uint.Parse(Path.GetFileNameWithoutExtension(path)), new(new(File.ReadAllLines(path)))))
                .OrderBy(toast => toast.Id).ToList());
    }
}

namespace Windows.UI.Notifications
{
    public enum NotificationKinds { Unknown, Toast }

    public static class KnownNotificationBindings
    {
        public static string ToastGeneric => "ToastGeneric";
    }

    public sealed record UserNotification(uint Id, Notification Notification);

    public sealed record Notification(NotificationVisual Visual);

    public sealed class NotificationVisual(string[] lines)
    {
        public NotificationBinding? GetBinding(string template) => template == KnownNotificationBindings.ToastGeneric ? new(lines) : null;
    }

    public sealed class NotificationBinding(string[] lines)
    {
        public IReadOnlyList<AdaptiveNotificationText> GetTextElements() => lines.Select(line => new AdaptiveNotificationText(line)).ToList();
    }

    public sealed record AdaptiveNotificationText(string Text);
}
