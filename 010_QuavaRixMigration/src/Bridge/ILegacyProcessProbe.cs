namespace QuavaRix.Migration.Bridge;

/// <summary>Tells whether the 1.x program is still running on this PC, holding its database.</summary>
public interface ILegacyProcessProbe
{
    bool IsLegacyRunning();
}
