namespace Zenmetix.App.Modules.Calendar;

/// <summary>Takvim görünümü: gün, hafta veya ay.</summary>
public enum CalendarMode
{
    Day,
    Week,
    Month,
}
