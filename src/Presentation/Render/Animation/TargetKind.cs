namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>What an animation target addresses: the whole shape, a paragraph range of its text, or the background.</summary>
public enum TargetKind { Shape, Text, Background }
