namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Gösteri sırasında fare işaretçisinin işlevi: ok, lazer, kalem, vurgulayıcı, silgi ya da gizli.</summary>
public enum ShowPointer { None, Arrow, Laser, Pen, Highlighter, Eraser }
