/*
 * Holds the heading texts for whichever report type is selected and feeds the title into the
 * shared report header through ReportTitle. ApplyReportType replaces the title, description and
 * phase hint together, looking the last two up in ReportTypes. Only a real change of title raises
 * the header notifications inherited from the base state.
 */
using System.Runtime.CompilerServices;
using MiveZo.Constants;
using MiveZo.Services;
using MiveZo.BLL.Settings;

namespace MiveZo.Controllers;

/// <summary>Generic report state showing the title, description and phase hint of the selected report type.</summary>
public sealed class ReportSliceState : ReportStateBase
{
    /// <summary>
    /// The three initial values are the "Daily Summary" texts, so the state is consistent before
    /// ApplyReportType is first called.
    /// </summary>
    private string title = "Daily Summary";
    private string description = ReportTypes.GetDescription("Daily Summary");
    private string phaseHint = ReportTypes.GetPhaseHint("Daily Summary");

    public ReportSliceState(
        AppState appState,
        IBillActionService billActions,
        SettingsBLL settingsBll,
        IDatabaseService database)
        : base(appState, billActions, settingsBll, database)
    {
    }

    public string Title
    {
        get => title;
        private set
        {
            // Set returns false when the value is unchanged, and in that case the heading
            // notifications are skipped.
            if (!Set(ref title, value))
            {
                return;
            }

            NotifyReportHeadingChanged();
        }
    }

    /// <summary>
    /// The header title follows Title, which is why a change of Title also notifies ReportTitle,
    /// ReportSubtitle and HasReportSubtitle.
    /// </summary>
    public override string ReportTitle => Title;

    public string Description
    {
        get => description;
        private set => Set(ref description, value);
    }

    public string PhaseHint
    {
        get => phaseHint;
        private set => Set(ref phaseHint, value);
    }

    /// <summary>
    /// The title is set first, so the heading notification fires before the description and phase
    /// hint are updated to the same type.
    /// </summary>
    public void ApplyReportType(string type)
    {
        Title = type;
        Description = ReportTypes.GetDescription(type);
        PhaseHint = ReportTypes.GetPhaseHint(type);
    }
}
