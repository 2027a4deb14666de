using System.Text.Json;
using System.Text.Json.Serialization;

namespace AntennaCore.Model;

/// <summary>
/// One antenna design: its parameters, shapes, board stack, feeds, vias, holes, volumes and the
/// simulation settings. A new project starts as a bare two-layer FR-4 board with one feed.
/// </summary>
public class AntennaProject
{
    /// <summary>How projects (and the remote job spec that holds one) are written: enums by name.</summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Name { get; set; } = "Antenna";
    public string Description { get; set; } = "";
    public List<Parameter> Parameters { get; set; } = [];
    public List<ShapeDef> Shapes { get; set; } = [];
    public List<StackLayer> Stackup { get; set; } =
    [
        new() { Name = "Top", Kind = StackKind.Metal },
        new() { Name = "Substrate", Kind = StackKind.Dielectric, Thickness = "1.6", EpsilonR = "4.4", LossTangent = "0.02" },
        new() { Name = "Bottom", Kind = StackKind.Metal },
    ];
    public List<FeedDef> Feeds { get; set; } = [new()];
    public List<ViaDef> Vias { get; set; } = [];
    public List<HoleDef> Holes { get; set; } = [];
    public List<VolumeDef> Volumes { get; set; } = [];
    public SimulationSettings Simulation { get; set; } = new();

    /// <summary>The results of the last simulation, saved with the project; null when there are none.</summary>
    public StoredResults? Results { get; set; }

    /// <summary>A deep copy, so that tuning can change the copy and leave this project alone.</summary>
    public AntennaProject Clone() =>
        JsonSerializer.Deserialize<AntennaProject>(JsonSerializer.Serialize(this, JsonOptions), JsonOptions)!;
}
