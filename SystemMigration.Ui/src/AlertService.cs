using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SystemMigration.Services;

namespace SystemMigration.Ui
{
    public enum AlertKind
    {
        Information,
        Error,
        Question,
        Warning
    }

    /// <summary>
    /// An alert as the window shows it; the window sets Answer to what the user chose (a question
    /// or warning nobody accepts is declined).
    /// </summary>
    public class AlertEventArgs : EventArgs
    {
        public AlertKind Kind { get; init; }
        public string Text { get; init; }
        public string Caption { get; init; }
        public bool Answer { get; set; }
    }

    /// <summary>
    /// Logs each alert and hands it to the window, which shows the dialog and answers it.
    /// </summary>
    [Service(ServiceLifetime.Singleton)]
    public class AlertService : IAlertService
    {
        private readonly ILogger<AlertService> _logger;

        public AlertService(ILogger<AlertService> logger)
        {
            _logger = logger;
        }

        public event EventHandler<AlertEventArgs> AlertShown;

        public void ShowInformation(string text, string caption) => Show(AlertKind.Information, text, caption);

        public void ShowError(string text, string caption) => Show(AlertKind.Error, text, caption);

        public bool ShowQuestion(string text, string caption) => Show(AlertKind.Question, text, caption);

        public bool ShowWarning(string text, string caption) => Show(AlertKind.Warning, text, caption);

        private bool Show(AlertKind kind, string text, string caption)
        {
            var alert = new AlertEventArgs { Kind = kind, Text = text, Caption = caption };
            AlertShown?.Invoke(this, alert);
            _logger.LogInformation($"{kind} alert '{caption}': {text} (answer: {alert.Answer})");
            return alert.Answer;
        }
    }
}
