namespace QuareTor.Data {
/// <summary>Direction a portrait looks. Stored as a number in the content JSON.</summary>
public enum PortraitFacing {
    Left,
    Right,
}
}
