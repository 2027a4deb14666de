using System.Diagnostics.CodeAnalysis;
using AntennaCore.Model;

namespace AntennaCore.Geometry;

/// <summary>How an item lines up with the reference in Arrange.Align.</summary>
public enum AlignKind { Left, Right, CenterX, Top, Bottom, CenterY }

/// <summary>A project in numbers: the stack with its heights, and every item in mm.</summary>
public sealed class EvaluatedModel
{
    /// <summary>The stack, top to bottom, with z-extents.</summary>
    public List<EvaluatedLayer> Layers { get; } = [];
    public List<EvaluatedShape> Shapes { get; } = [];
    public List<EvaluatedFeed> Feeds { get; } = [];
    public List<EvaluatedVia> Vias { get; } = [];
    public List<EvaluatedHole> Holes { get; } = [];
    public List<EvaluatedVolume> Volumes { get; } = [];

    /// <summary>The metal layers, top first, numbered by MetalIndex.</summary>
    public IEnumerable<EvaluatedLayer> MetalLayers => Layers.Where(l => l.Kind == StackKind.Metal);

    /// <summary>The shapes on one layer; "Board" gives the board outline.</summary>
    public IEnumerable<EvaluatedShape> On(string layer) => Shapes.Where(s => s.Layer == layer);
}

/// <summary>What building a project gave: the model, and one line per item that failed.</summary>
public sealed class BuildResult
{
    /// <summary>Null only when nothing could be built.</summary>
    public EvaluatedModel? Model { get; init; }
    public List<string> Errors { get; } = [];

    [MemberNotNullWhen(true, nameof(Model))]
    public bool Success => Model is not null && Errors.Count == 0;
}

/// <summary>Turns a project into numbers: evaluates the parameters and every field with them.</summary>
public static class GeometryBuilder
{
    public static BuildResult Build(AntennaProject project) =>
        throw new NotImplementedException("issue 3: geometry");
}
