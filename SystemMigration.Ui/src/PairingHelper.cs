/*
 * Shows rotating pairing hints on two timers. Start arms a one-shot delay of 20 seconds (30 minus
 * the 10-second interval). When that delay expires, it enables the 10-second cycle timer, so the
 * first hint arrives about 30 seconds after Start. Each cycle tick shows the firewall-blocked hint
 * when the firewall blocks the app. Otherwise it advances the enumerator over _hints.Repeat() to
 * the next hint whose ShouldDisplay returns true. Stop detaches the handlers, disables both timers
 * and disposes the enumerator, which Start creates, so Stop must follow Start.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using DrasaZa;
using SystemMigration.Services;
using SystemMigration.Services.Messaging;
using static SystemMigration.SharedResources.Strings;
using Timer = System.Timers.Timer;

namespace SystemMigration.Ui
{
    [Service(ServiceLifetime.Transient)]
    public class PairingHelper : IPairingHelper
    {
        private readonly ITimer _hintDelay;
        private readonly ITimer _hintCycleTimer;

        private class Hint
        {
            public string Text { get; init; }
            public Func<bool> ShouldDisplay { get; init; }
        }

        private readonly Hint[] _hints;

        private IEnumerator<Hint> _hintEnumerator;

        private readonly IMessageHub _messageHub;
        private readonly ISystemUtility _systemUtility;

        public event EventHandler<HintChangedEventArgs> HintChanged;

        public PairingHelper(ITimerFactory timerFactory, IMessageHub messageHub, ISystemUtility systemUtility)
        {
            _messageHub = messageHub;
            _systemUtility = systemUtility;
            var hintInterval = TimeSpan.FromSeconds(10);
            // 30 s minus the 10 s interval gives a 20 s one-shot delay, and the first cycle tick
            // then lands at about 30 s.
            _hintDelay = timerFactory.CreateTimerWithInterval(TimeSpan.FromSeconds(30).Subtract(hintInterval));
            _hintDelay.AutoReset = false;

            _hintCycleTimer = timerFactory.CreateTimerWithInterval(hintInterval);

            _hints = new Hint[]
            {
                new()
                {
                    Text = PAIRING_HINT_FIREWALL_ENABLED,
                    ShouldDisplay = () => _systemUtility.IsFirewallEnabled()
                },
                new()
                {
                    Text = PAIRING_HINT_MAC_NEARBY,
                    ShouldDisplay = () => true
                }
            };
        }

        public void Start()
        {
            // The handlers are attached here and removed in Stop, so each Start needs a matching
            // Stop to avoid double subscription.
            _hintDelay.Elapsed += OnHintDelayElapsed;
            _hintCycleTimer.Elapsed += OnHintCycleTimerElapsed;

            _hintDelay.Enabled = true;
            _hintEnumerator = _hints.Repeat().GetEnumerator();
        }

        public void Stop()
        {
            _hintDelay.Elapsed -= OnHintDelayElapsed;
            _hintCycleTimer.Elapsed -= OnHintCycleTimerElapsed;

            _hintDelay.Enabled = false;
            _hintCycleTimer.Enabled = false;

            _hintEnumerator.Dispose();
        }

        private void OnHintDelayElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _hintCycleTimer.Enabled = true;
        }

        private void OnHintCycleTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            string displayedHint;
            // The blocked check takes priority on every tick and does not advance the enumerator,
            // so rotation resumes where it left off.
            if (_systemUtility.IsWindowsFirewallBlockingApp())
            {
                displayedHint = PAIRING_HINT_FIREWALL_BLOCKED;
            }
            else
            {
                do
                {
                    // Passes over hints whose condition is false. For example, with the firewall
                    // off, the firewall-enabled hint is skipped and the Mac-nearby hint, whose
                    // condition is always true, is chosen.
                    _hintEnumerator.MoveNext();
                }
                while (!_hintEnumerator.Current.ShouldDisplay());

                displayedHint = _hintEnumerator.Current.Text;
            }

            HintChanged?.Invoke(this, new HintChangedEventArgs
            {
                Hint = displayedHint
            });
        }
    }
}
