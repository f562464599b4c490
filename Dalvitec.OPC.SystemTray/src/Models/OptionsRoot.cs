/*
 * Groups the appliance, network and migration option sections. Both constructors leave every
 * section non-null: the parameterless one creates all three defaults, and the other uses a new
 * default for each null argument. The setters do not check for null.
 */
namespace Dalvitec.OPC.SystemTray.Models;

public class OptionsRoot
{

    public OptionsRoot()
    {
        this.Appliance = new ApplianceOptions();
        this.Network = new NetworkOptions();
        this.Migration = new MigrationOptions();
    }

    public OptionsRoot(
        ApplianceOptions? applianceOptions = null,
        NetworkOptions? networkOptions = null,
        MigrationOptions? migrationOptions = null
    )
    {
        this.Appliance = applianceOptions ?? new ApplianceOptions();
        this.Network = networkOptions ?? new NetworkOptions();
        this.Migration = migrationOptions ?? new MigrationOptions();
    }

    public ApplianceOptions Appliance { get; set; }
    public NetworkOptions Network { get; set; }
    public MigrationOptions Migration { get; set; }
}
