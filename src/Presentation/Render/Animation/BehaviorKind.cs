namespace Zenmetix.App.Modules.Presentation.Render.Animation;

/// <summary>The timing node a behavior was read from: p:set, p:anim, p:animEffect, p:animScale, p:animRot, p:animMotion, p:cmd.</summary>
public enum BehaviorKind { Set, Anim, Effect, Scale, Rotate, Motion, Command }
