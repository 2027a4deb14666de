/*
 * One rectangular dielectric block that can be switched off; placement, size and dielectric values
 * are strings, defaulting to a 5 by 5 footprint 2 high.
 */
namespace AntennaCore.Model;

/// <summary>
/// A rectangular dielectric volume, listed independently of the metal shapes.
/// </summary>
public class VolumeDef
{
    public string Name { get; set; } = "Volume";
    public bool Enabled { get; set; } = true;
    public string X { get; set; } = "0";
    public string Y { get; set; } = "0";
    public string Length { get; set; } = "5";
    public string Width { get; set; } = "5";
    public string Z { get; set; } = "0";
    public string Height { get; set; } = "2";
    public string Wall { get; set; } = "";
    public string EpsilonR { get; set; } = "3";
    public string LossTangent { get; set; } = "0.01";
    /// <summary>
    /// Starts at the enum's zero value, having no initializer.
    /// </summary>
    public VolumeMaterial Material { get; set; }
}
