namespace Zenmetix.App.Modules.Presentation.Editor;

/// <summary>Gösteri sırasında fare işaretçisinin işlevi: ok (araçsız düz işaretçi; None aynı değerdir: hareketsiz kalınca gizlenir), lazer, kalem, vurgulayıcı ya da silgi.</summary>
public enum ShowPointer { Arrow, None = Arrow, Laser, Pen, Highlighter, Eraser }
