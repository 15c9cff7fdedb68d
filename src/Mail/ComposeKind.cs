namespace Zenmetix.App.Modules.Mail;

/// <summary>Yazma penceresinin açılış türü.</summary>
public enum ComposeKind
{
    New,
    Reply,
    ReplyAll,
    Forward,
    /// <summary>Kayıtlı bir taslağı düzenleme.</summary>
    Draft,
}
