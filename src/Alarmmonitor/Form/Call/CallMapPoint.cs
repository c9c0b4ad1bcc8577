using System;

namespace Alarmmonitor.Form.Call;

/// <summary>
/// Ein einzelner Kartenmarker für die Einsatzkarte.
/// </summary>
public record CallMapPoint(
    double Lat,
    double Lng,
    string Title,
    string Info,
    string Einsatznummer,
    DateTime Datum
);
