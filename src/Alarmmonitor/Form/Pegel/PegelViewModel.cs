/*
 * View model for one water-level entry, where each property setter raises PropertyChanged under
 * that property's name so bound views refresh. Create builds an instance from a PegelRecord and
 * passes it to Apply. Apply derives the malfunction flag, display text, reduced sparkline values
 * and two warning thresholds from the record's measurement series. When that series is missing or
 * empty, Apply changes nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Alarmmonitor;
using AlarmJobs;
using Localization;

namespace Alarmmonitor.Form.Pegel;

public class PegelViewModel : INotifyPropertyChanged
{
    private string name = StringTable.GetCachedString20();
    public string Name
    {
        get => name;
        set { name = value; OnPropertyChanged(); }
    }

    private string valueText = StringTable.GetCachedString20();
    public string ValueText
    {
        get => valueText;
        set { valueText = value; OnPropertyChanged(); }
    }

    private bool isMalfunction;
    public bool IsMalfunction
    {
        get => isMalfunction;
        set { isMalfunction = value; OnPropertyChanged(); }
    }

    private IReadOnlyList<double> values = Array.Empty<double>();
    public IReadOnlyList<double> Values
    {
        get => values;
        set { values = value; OnPropertyChanged(); }
    }

    private double warning1 = 0;
    public double Warning1
    {
        get => warning1;
        set { warning1 = value; OnPropertyChanged(); }
    }

    private double warning2 = 0;
    public double Warning2
    {
        get => warning2;
        set { warning2 = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, such as "ValueText", so setters need
    /// not pass it.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Maximale Anzahl Datenpunkte, die für die Sparkline gerendert werden.
    /// Wird intern über Mittelwertbildung reduziert, wenn die Historie größer ist.
    /// </summary>
    private const int SparklineMaxSamples = 150;

    internal static PegelViewModel Create(PegelRecord s)
    {
        var vm = new PegelViewModel { Name = s.Name };
        vm.Apply(s);
        return vm;
    }

    internal void Apply(PegelRecord s)
    {
        var mr = s?.Messreihe;
        if (mr?.Samples == null || mr.Samples.Count == 0) return;

        var werte = mr.Samples;
        var last = werte[^1];
        // A missing temperature series makes the comparison null, which counts as false and
        // selects the shorter text without CorrectedText.
        var hasT = s.Messreihe_Temperatur?.Messwerte?.Count > 0;
        // Flags a fault when the newest value is exactly zero or its timestamp is at least two
        // hours older than local now.
        IsMalfunction = last.Value == 0 || last.Time <= DateTime.Now.AddHours(-2);

        var trend = AlarmJobs.Sample.BuildTrendText(s.Messreihe.GetSamples());
        ValueText = hasT
            ? $"{last.ValueText}{StringTable.GetCachedString64()}{last.CorrectedText}{StringTable.GetCachedString64()}{last.Time:dd.MM.yyyy HH:mm} {trend}"
            : $"{last.ValueText}{StringTable.GetCachedString64()}{last.Time:dd.MM.yyyy HH:mm} {trend}";

        // Takes the first threshold rule whose OutputFolder matches the record name; with no match
        // both warnings fall back to 0.
        var rule = Threshold.Alle.FirstOrDefault(r => r.OutputFolder == s.Name);
        double w1 = rule?.Warning1 ?? 0, w2 = rule?.Warning2 ?? 0;

        Values = Sample(s.Messreihe.Samples, SparklineMaxSamples);
        Warning1 = w1;
        Warning2 = w2;
    }

    /// <summary>
    /// Auf maximal <paramref name="target"/> Datenpunkte reduzieren.
    /// Bei Unterschreitung werden die Werte unverändert zurückgegeben.
    /// Falle von Adaptiver Intervall um den Durchschnitt anzunehmen
    /// </summary>
    private static List<double> Sample(List<Sample> werte, int target)
    {
        // Series at or below the target length are only converted to double, so an empty list
        // yields an empty result.
        if (werte.Count <= target)
            return werte.Select(v => (double)v.Value).ToList();

        var result = new List<double>(target);
        // Example: 400 samples and target 150 give a bucket size of about 2.67, so bucket 0
        // averages indices 0–1 and bucket 1 averages 2–4. The last bucket runs to Count, covering
        // 397–399, so no trailing samples are dropped.
        double bucketSize = (double)werte.Count / target;
        for (int i = 0; i < target; i++)
        {
            int start = (int)(i * bucketSize);
            int end = (i == target - 1)
                ? werte.Count
                : (int)((i + 1) * bucketSize);
            if (end <= start) end = start + 1;

            double sum = 0;
            int count = 0;
            for (int j = start; j < end && j < werte.Count; j++)
            {
                sum += werte[j].Value;
                count++;
            }
            if (count > 0) result.Add(sum / count);
        }
        return result;
    }
}
