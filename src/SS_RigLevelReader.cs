/// <summary>
/// Carries the level as a plain int, with no unit or range defined here.
/// </summary>
public delegate void RigLevelChangedHandler(object sender,int rawValue);
