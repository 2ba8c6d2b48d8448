/// <summary>
/// Pairs a ralveto.Matrix4 with a handedness flag; as a record, instances compare by their member
/// values.
/// </summary>
public record CoordinatesSystem(ralveto.Matrix4 Matrix, bool IsRightHanded);
