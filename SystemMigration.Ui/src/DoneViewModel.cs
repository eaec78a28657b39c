/*
 * Shows the migration outcome. When entered forward, it builds a row for each profiled component
 * that started a transfer, with error text derived from that component's exception count. It also
 * picks a message from the final state in DoneParameter. A canceled migration shows the cancel
 * message and relabels forward as quit, which exits the application. Otherwise forward goes to the
 * finish-setup panel with the target hardware model. Parameter must be set before Activate runs
 * forward, because both Activate and GoForward read it.
 */
using SystemMigration.Core;
using SystemMigration.Core.AutoLoader;
using SystemMigration.Services;
using DrasaZa;
using System.Collections.Generic;
using System.Linq;
using static SystemMigration.SharedResources.Strings;
using SystemMigration.Core.Extensions;

namespace SystemMigration.Ui
{
    public class DoneViewModel : PanelViewModel, IParameterReceiver<DoneParameter>
    {
        public DoneParameter Parameter { get; set; }

        private string _message;
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        private IReadOnlyCollection<ComponentResultItem> _allComponents;
        public IReadOnlyCollection<ComponentResultItem> AllComponents
        {
            get => _allComponents;
            set => SetProperty(ref _allComponents, value);
        }

        public override bool AddToBackStack => false;

        private readonly ISystemProfiler _systemProfiler;

        public DoneViewModel(INavigationService navigationService, ISystemProfiler systemProfiler) : base(navigationService)
        {
            _systemProfiler = systemProfiler;

            CanGoBack = false;
            IsGoBackVisible = false;
            GoForwardTitle = CONTINUE_TITLE;
        }

        public override void Activate(NavigationDirection direction)
        {
            if (direction == NavigationDirection.Forward)
            {
                // The error text is null with no exceptions, the singular text with exactly one,
                // and otherwise COMPONENT_ERROR_DETAILS formatted with the count. For example,
                // three exceptions give the plural text with 3.
                var allComponents = _systemProfiler.GetCurrentProfile().AllComponents()
                    .Where(component => component.DidStartTransfer)
                    .Select(component => new ComponentResultItem
                    {
                        Name = component.LocalizedDescription.CapitalizeFirst(),
                        HasError = component.Exceptions.Any(),
                        ErrorDetails = component.Exceptions.Any()
                            ? component.Exceptions.Count() == 1
                                ? COMPONENT_ERROR_DETAILS_SINGULAR
                                : string.Format(COMPONENT_ERROR_DETAILS, component.Exceptions.Count())
                            : null
                    })
                    .ToList();

                if (allComponents.Any())
                {
                    // Skipped when the list is empty, where Last would throw.
                    allComponents.Last().IsLast = true;
                }

                // Returns before AllComponents is assigned, so a canceled run leaves the earlier
                // list in place, which is null on the first visit.
                if (Parameter.FinalState == MigrationState.Canceled)
                {
                    Message = USER_CANCELLED;
                    GoForwardTitle = QUIT;
                    return;
                }

                var hasError = allComponents.Any(component => component.HasError);
                // Either a Failed state or any component error selects the error message. The
                // non-short-circuit | gives the same result as || here, since both operands are
                // plain bools.
                if (Parameter.FinalState == MigrationState.Failed | hasError)
                {
                    Message = MIGRATED_WITH_ERROR;
                }
                else
                {
                    Message = MIGRATED_SUCCESSFULLY;
                }

                AllComponents = allComponents;
            }
        }

        protected override void GoForward()
        {
            if (Parameter.FinalState == MigrationState.Canceled)
            {
                NavigationService.ExitApplication();
            }
            else
            {
                NavigationService.GoForward<FinishSetupOnMacViewModel, string>(Parameter.TargetHardwareModel);
            }
        }
    }
}
