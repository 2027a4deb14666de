namespace AntennaCore.Model;

/// <summary>The length unit a value is shown and typed in; lengths are stored in mm.</summary>
public enum LengthUnit { Mm, Inch, Mil }

/// <summary>What a shape draws: its polygon is built from the fields of its kind.</summary>
public enum ShapeKind { Rectangle, Circle, Meander, Polygon }

/// <summary>Which fields of a shape become parameters: where it is, how big, how turned.</summary>
public enum ShapeDimension { Position, Size, Rotation }

/// <summary>A stack layer is copper (a sheet of no thickness in the solver) or a dielectric slab.</summary>
public enum StackKind { Metal, Dielectric }

/// <summary>The solver's outer boundary: eight cells of perfectly matched layer.</summary>
public enum BoundaryType { PML_8 }

/// <summary>
/// How a feed port lies: Vertical runs from one metal layer down to another at one point (a pad
/// fed against the ground below it); Planar runs between two points on one layer (a gap feed).
/// </summary>
public enum FeedMode { Vertical, Planar }

/// <summary>What a volume is filled with: a lossy dielectric, or metal (a perfect conductor).</summary>
public enum VolumeMaterial { Dielectric, Metal }
