using System;

namespace Alarmmonitor.Class.Maps
{
    /// <summary>
    /// Ein Eintrag der Lagekarte (Marker, Form, Ansicht), den LagekarteSpeicher über die Id abgleicht:
    /// der zuletzt geänderte gewinnt, gelöschte bleiben als Geloescht stehen.
    /// </summary>
    public interface IKartenDatensatz
    {
        string Id { get; set; }
        DateTime GeaendertUtc { get; set; }
        string GeaendertVon { get; set; }
        bool Geloescht { get; set; }
    }
}
