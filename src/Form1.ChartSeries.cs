/*
 * Turns recorded velocity, IMU and GNSS acceleration, and two-sensor temperature samples into
 * chart points. Each Update*ChartSeries method takes time-ordered samples and an optional visible
 * window, cuts the window plus one neighbour on each side, and thins the result to a count derived
 * from the chart's pixel width. It then rebinds the named series. With no window the whole
 * recording is thinned to a coarse count, while a zoomed window gets a larger budget, so detail
 * grows as the user zooms in. Temperature samples outside a plausible range are dropped before
 * both charting and the min/max range search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;


namespace PelvaNix;

public partial class Form1 : Form
{
    /// <summary>
    /// Returns false with both outputs at 0.0 when there are no samples or none of the chosen
    /// sensor's readings pass IsValidTemperatureValue. The sensor is chosen once by
    /// ShouldUseTempMaxTemperature and used for every sample, so the two sensors are never mixed in
    /// one range.
    /// </summary>
    public bool TryGetPreferredTemperatureRange(out double temperatureMax, out double temperatureMin)
    {
        temperatureMax = 0.0;
        temperatureMin = 0.0;
        if (PT1xposList == null || PT1xposList.Count == 0)
        {
            return false;
        }

        bool useTempMax = ShouldUseTempMaxTemperature();
        List<double> validTemperatures = PT1xposList.Select(sample => GetTemperatureValue(sample, useTempMax)).Where(IsValidTemperatureValue).ToList();
        if (validTemperatures.Count == 0)
        {
            return false;
        }

        temperatureMax = validTemperatures.Max();
        temperatureMin = validTemperatures.Min();
        return true;
    }

    /// <summary>
    /// True selects the TempMax reading and false the TempADC reading. The same flag drives both
    /// the range search and the two chart series.
    /// </summary>
    private static double GetTemperatureValue(PT1xpos sample, bool useTempMax)
    {
        return useTempMax ? sample.TempMax : sample.TempADC;
    }

    /// <summary>
    /// Bounds are inclusive, so -100.0 and 200.0 pass while 250.0 or NaN are rejected. Infinity is
    /// tested explicitly because it would otherwise also fall outside the range checks only by
    /// comparison.
    /// </summary>
    public static bool IsValidTemperatureValue(double temperature)
    {
        return !double.IsNaN(temperature) && !double.IsInfinity(temperature) && temperature >= -100.0 && temperature <= 200.0;
    }

    /// <summary>
    /// Sorts a copy, so DSNlist keeps its own order. List.Sort is not stable, so entries with equal
    /// timestamps may come out in any order.
    /// </summary>
    private List<DSNEntry> GetOrderedDsnSamples()
    {
        if (DSNlist == null || DSNlist.Count == 0)
        {
            return new List<DSNEntry>();
        }

        List<DSNEntry> result = DSNlist.ToList();
        result.Sort((left, right) => left.timestamp.CompareTo(right.timestamp));
        return result;
    }

    /// <summary>
    /// Full-view budget is two points per pixel, clamped between MinVelocityDisplayPoints and
    /// MaxVelocityDisplayPoints. An unsized or missing chart falls back to the minimum.
    /// </summary>
    private int GetTargetVelocityPointCount()
    {
        int chartWidth = ChartVlist?.ClientSize.Width ?? 0;
        if (chartWidth <= 0)
        {
            return MinVelocityDisplayPoints;
        }

        return Math.Max(MinVelocityDisplayPoints, Math.Min(MaxVelocityDisplayPoints, chartWidth * 2));
    }

    /// <summary>
    /// Zoomed budget is eight points per pixel, capped at 12000 but never below
    /// MaxVelocityDisplayPoints. For example, a 1000 px chart gives 8000 and a 2000 px chart gives
    /// 12000. An unsized chart gets MaxVelocityDisplayPoints.
    /// </summary>
    private int GetTargetVelocityPointCountForZoom()
    {
        int chartWidth = ChartVlist?.ClientSize.Width ?? 0;
        if (chartWidth <= 0)
        {
            return MaxVelocityDisplayPoints;
        }

        return Math.Max(MaxVelocityDisplayPoints, Math.Min(12000, chartWidth * 8));
    }

    /// <summary>
    /// Same two-points-per-pixel rule as the velocity chart, but measured on ChartDSN's own width.
    /// </summary>
    private int GetTargetDsnPointCount()
    {
        int chartWidth = ChartDSN?.ClientSize.Width ?? 0;
        if (chartWidth <= 0)
        {
            return MinVelocityDisplayPoints;
        }

        return Math.Max(MinVelocityDisplayPoints, Math.Min(MaxVelocityDisplayPoints, chartWidth * 2));
    }

    /// <summary>
    /// Same eight-points-per-pixel zoom rule, capped at 12000, measured on ChartDSN.
    /// </summary>
    private int GetTargetDsnPointCountForZoom()
    {
        int chartWidth = ChartDSN?.ClientSize.Width ?? 0;
        if (chartWidth <= 0)
        {
            return MaxVelocityDisplayPoints;
        }

        return Math.Max(MaxVelocityDisplayPoints, Math.Min(12000, chartWidth * 8));
    }

    /// <summary>
    /// Same two-points-per-pixel rule, measured on the temperature chart.
    /// </summary>
    private int GetTargetTemperaturePointCount()
    {
        int chartWidth = ChartPT1list?.ClientSize.Width ?? 0;
        if (chartWidth <= 0)
        {
            return MinVelocityDisplayPoints;
        }

        return Math.Max(MinVelocityDisplayPoints, Math.Min(MaxVelocityDisplayPoints, chartWidth * 2));
    }

    /// <summary>
    /// Same eight-points-per-pixel zoom rule, measured on the temperature chart.
    /// </summary>
    private int GetTargetTemperaturePointCountForZoom()
    {
        int chartWidth = ChartPT1list?.ClientSize.Width ?? 0;
        if (chartWidth <= 0)
        {
            return MaxVelocityDisplayPoints;
        }

        return Math.Max(MaxVelocityDisplayPoints, Math.Min(12000, chartWidth * 8));
    }

    /// <summary>
    /// Smallest zoom span is twenty typical sample intervals, but never under 5 s. A median step of
    /// 100 ms gives 2000 ms, raised to 5 s, and a median of 500 ms gives 10 s. Fewer than two
    /// samples, or no positive step, yields 10 s.
    /// </summary>
    private TimeSpan GetMinimumVelocityZoomRange(IReadOnlyList<VxPos> orderedSamples)
    {
        if (orderedSamples == null || orderedSamples.Count < 2)
        {
            return TimeSpan.FromSeconds(10);
        }

        List<ulong> deltas = new List<ulong>(Math.Min(orderedSamples.Count - 1, 256));
        // Expects ascending timestamps so each difference is non-negative. Equal timestamps give
        // zero and are skipped.
        for (int index = 1; index < orderedSamples.Count; index++)
        {
            ulong delta = orderedSamples[index].timestamp - orderedSamples[index - 1].timestamp;
            if (delta > 0)
            {
                deltas.Add(delta);
            }

            // Only the first 256 positive steps are sampled, which bounds the sort cost on long
            // recordings.
            if (deltas.Count >= 256)
            {
                break;
            }
        }

        if (deltas.Count == 0)
        {
            return TimeSpan.FromSeconds(10);
        }

        deltas.Sort();
        // With an even count this takes the upper of the two middle values.
        ulong medianDelta = deltas[deltas.Count / 2];
        return TimeSpan.FromMilliseconds(Math.Max(5000.0, medianDelta * 20.0));
    }

    /// <summary>
    /// Same median-interval rule as the velocity zoom limit, applied to DSN timestamps.
    /// </summary>
    private TimeSpan GetMinimumDsnZoomRange(IReadOnlyList<DSNEntry> orderedSamples)
    {
        if (orderedSamples == null || orderedSamples.Count < 2)
        {
            return TimeSpan.FromSeconds(10);
        }

        List<ulong> deltas = new List<ulong>(Math.Min(orderedSamples.Count - 1, 256));
        for (int index = 1; index < orderedSamples.Count; index++)
        {
            ulong delta = orderedSamples[index].timestamp - orderedSamples[index - 1].timestamp;
            if (delta > 0)
            {
                deltas.Add(delta);
            }

            if (deltas.Count >= 256)
            {
                break;
            }
        }

        if (deltas.Count == 0)
        {
            return TimeSpan.FromSeconds(10);
        }

        deltas.Sort();
        ulong medianDelta = deltas[deltas.Count / 2];
        return TimeSpan.FromMilliseconds(Math.Max(5000.0, medianDelta * 20.0));
    }

    /// <summary>
    /// Returns without touching the chart when there is no data or no series named "Velocity". A
    /// window counts only when both ends are set and end is after start; otherwise the whole
    /// recording is shown.
    /// </summary>
    private void UpdateVelocityChartSeries(IReadOnlyList<VxPos> orderedSamples, DateTime? visibleStart = null, DateTime? visibleEnd = null)
    {
        if (ChartVlist == null || ChartVlist.IsDisposed || orderedSamples == null || orderedSamples.Count == 0)
        {
            return;
        }

        Series velocityPointSeries = ChartVlist.Series.FirstOrDefault(s => s.Name == "Velocity");
        if (velocityPointSeries == null)
        {
            return;
        }

        List<VxPos> rangeSamples;
        int targetPointCount;
        if (visibleStart.HasValue && visibleEnd.HasValue && visibleEnd.Value > visibleStart.Value)
        {
            // Window bounds become Unix milliseconds so they compare directly with sample
            // timestamps. The timestamps are turned back into local DateTime below with
            // FromUnixTimeMilliseconds.
            ulong startTimestamp = (ulong)new DateTimeOffset(visibleStart.Value).ToUnixTimeMilliseconds();
            ulong endTimestamp = (ulong)new DateTimeOffset(visibleEnd.Value).ToUnixTimeMilliseconds();
            rangeSamples = orderedSamples.Where(sample => sample.timestamp >= startTimestamp && sample.timestamp <= endTimestamp).ToList();

            // The last sample before the window and the first one after it are added so the
            // plotted line runs off both chart edges instead of stopping at the nearest inner
            // sample. Both scans rely on ascending order.
            int sampleBeforeRangeIndex = -1;
            for (int index = orderedSamples.Count - 1; index >= 0; index--)
            {
                if (orderedSamples[index].timestamp < startTimestamp)
                {
                    sampleBeforeRangeIndex = index;
                    break;
                }
            }
            if (sampleBeforeRangeIndex >= 0)
            {
                VxPos sampleBeforeRange = orderedSamples[sampleBeforeRangeIndex];
                if (!rangeSamples.Any(sample => sample.timestamp == sampleBeforeRange.timestamp))
                {
                    rangeSamples.Insert(0, sampleBeforeRange);
                }
            }

            int sampleAfterRangeIndex = -1;
            for (int index = 0; index < orderedSamples.Count; index++)
            {
                if (orderedSamples[index].timestamp > endTimestamp)
                {
                    sampleAfterRangeIndex = index;
                    break;
                }
            }
            if (sampleAfterRangeIndex >= 0)
            {
                VxPos sampleAfterRange = orderedSamples[sampleAfterRangeIndex];
                if (!rangeSamples.Any(sample => sample.timestamp == sampleAfterRange.timestamp))
                {
                    rangeSamples.Add(sampleAfterRange);
                }
            }

            // Keeps at least one point. The wrapping unsigned difference cast to long gives the
            // signed distance to the window start.
            if (rangeSamples.Count == 0)
            {
                VxPos nearestSample = orderedSamples.OrderBy(sample => Math.Abs((long)(sample.timestamp - startTimestamp))).First();
                rangeSamples.Add(nearestSample);
            }

            targetPointCount = GetTargetVelocityPointCountForZoom();
        }
        else
        {
            rangeSamples = orderedSamples.ToList();
            targetPointCount = GetTargetVelocityPointCount();
        }

        List<VxPos> displaySamples = BuildVelocityDisplaySamples(rangeSamples, targetPointCount);
        DateTime[] velocityTimes = displaySamples.Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime).ToArray();
        double[] velocityValues = displaySamples.Select(sample => sample.Velocity).ToArray();

        // The flag is raised only while the points are rebound, and finally clears it even if
        // DataBindXY throws.
        updatingVelocityChartView = true;
        try
        {
            velocityPointSeries.Points.DataBindXY(velocityTimes, velocityValues);
        }
        finally
        {
            updatingVelocityChartView = false;
        }
    }

    /// <summary>
    /// Both the IMU and GNSS series must exist or nothing is drawn. Unlike the velocity chart, a
    /// null or empty DSN list still rebinds, so the series can end up empty.
    /// </summary>
    private void UpdateDsnChartSeries(IReadOnlyList<DSNEntry> orderedSamples, DateTime? visibleStart = null, DateTime? visibleEnd = null)
    {
        if (ChartDSN == null || ChartDSN.IsDisposed)
        {
            return;
        }

        Series dsnPointSeries = ChartDSN.Series.FirstOrDefault(s => s.Name == "IMU Vector");
        Series gnssPointSeries = ChartDSN.Series.FirstOrDefault(s => s.Name == "GNSS Vector filtered/smoothed");
        if (dsnPointSeries == null || gnssPointSeries == null)
        {
            return;
        }

        List<DSNEntry> rangeSamples = new List<DSNEntry>();
        List<GnssAccelerationEntry> gnssRangeSamples = new List<GnssAccelerationEntry>();
        int targetPointCount;
        if (visibleStart.HasValue && visibleEnd.HasValue && visibleEnd.Value > visibleStart.Value)
        {
            ulong startTimestamp = (ulong)new DateTimeOffset(visibleStart.Value).ToUnixTimeMilliseconds();
            ulong endTimestamp = (ulong)new DateTimeOffset(visibleEnd.Value).ToUnixTimeMilliseconds();
            if (orderedSamples != null)
            {
                // Null samples leave rangeSamples empty, and the null-safe loop bounds below then
                // skip the neighbour searches.
                rangeSamples = orderedSamples.Where(sample => sample.timestamp >= startTimestamp && sample.timestamp <= endTimestamp).ToList();
            }
            // GNSS entries are sorted here rather than assumed ordered. They get no neighbour
            // samples outside the window.
            gnssRangeSamples = (gnssVectorDisplayList ?? new List<GnssAccelerationEntry>())
                .Where(sample => sample.Timestamp >= startTimestamp && sample.Timestamp <= endTimestamp)
                .OrderBy(sample => sample.Timestamp)
                .ToList();

            int sampleBeforeRangeIndex = -1;
            for (int index = (orderedSamples?.Count ?? 0) - 1; index >= 0; index--)
            {
                if (orderedSamples[index].timestamp < startTimestamp)
                {
                    sampleBeforeRangeIndex = index;
                    break;
                }
            }
            if (sampleBeforeRangeIndex >= 0)
            {
                DSNEntry sampleBeforeRange = orderedSamples[sampleBeforeRangeIndex];
                if (!rangeSamples.Any(sample => sample.timestamp == sampleBeforeRange.timestamp))
                {
                    rangeSamples.Insert(0, sampleBeforeRange);
                }
            }

            int sampleAfterRangeIndex = -1;
            for (int index = 0; index < (orderedSamples?.Count ?? 0); index++)
            {
                if (orderedSamples[index].timestamp > endTimestamp)
                {
                    sampleAfterRangeIndex = index;
                    break;
                }
            }
            if (sampleAfterRangeIndex >= 0)
            {
                DSNEntry sampleAfterRange = orderedSamples[sampleAfterRangeIndex];
                if (!rangeSamples.Any(sample => sample.timestamp == sampleAfterRange.timestamp))
                {
                    rangeSamples.Add(sampleAfterRange);
                }
            }

            if (rangeSamples.Count == 0 && orderedSamples != null && orderedSamples.Count > 0)
            {
                DSNEntry nearestSample = orderedSamples.OrderBy(sample => Math.Abs((long)(sample.timestamp - startTimestamp))).First();
                rangeSamples.Add(nearestSample);
            }

            targetPointCount = GetTargetDsnPointCountForZoom();
        }
        else
        {
            rangeSamples = orderedSamples?.ToList() ?? new List<DSNEntry>();
            gnssRangeSamples = (gnssVectorDisplayList ?? new List<GnssAccelerationEntry>()).OrderBy(sample => sample.Timestamp).ToList();
            targetPointCount = GetTargetDsnPointCount();
        }

        // The thinning selector uses the same scaled value that is plotted, so the extremes it
        // keeps match the drawn curve. Both series share one point budget.
        List<DSNEntry> displaySamples = BuildTimeSeriesDisplaySamples(rangeSamples, sample => sample.DSNvalue * StandardGravityMetersPerSecondSquared, targetPointCount);
        List<GnssAccelerationEntry> gnssDisplaySamples = BuildTimeSeriesDisplaySamples(gnssRangeSamples, GetGnssAccelerationVector, targetPointCount);
        DateTime[] dsnTimes = displaySamples.Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime).ToArray();
        double[] dsnValues = displaySamples.Select(sample => sample.DSNvalue * StandardGravityMetersPerSecondSquared).ToArray();
        DateTime[] gnssTimes = gnssDisplaySamples.Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.Timestamp).LocalDateTime).ToArray();
        double[] gnssValues = gnssDisplaySamples.Select(GetGnssAccelerationVector).ToArray();

        dsnPointSeries.Points.DataBindXY(dsnTimes, dsnValues);
        gnssPointSeries.Points.DataBindXY(gnssTimes, gnssValues);
    }

    private void UpdateTemperatureChartSeries(IReadOnlyList<PT1xpos> orderedSamples, DateTime? visibleStart = null, DateTime? visibleEnd = null)
    {
        if (ChartPT1list == null || ChartPT1list.IsDisposed)
        {
            return;
        }

        // The point budget is computed once and shared by both temperature series.
        int targetPointCount = visibleStart.HasValue && visibleEnd.HasValue && visibleEnd.Value > visibleStart.Value
            ? GetTargetTemperaturePointCountForZoom()
            : GetTargetTemperaturePointCount();

        updatingTemperatureChartView = true;
        try
        {
            // Draws the MAX31865 series first and then the ADC series. Each is filtered
            // independently, so an invalid reading on one sensor does not hide the other sensor's
            // value at that time.
            foreach (bool useMax in new[] { true, false })
            {
                string seriesName = useMax ? "0x56 (MAX31865)" : "0x4F (ADC)";
                Series temperaturePointSeries = ChartPT1list.Series.FirstOrDefault(item => item.Name == seriesName);
                if (temperaturePointSeries == null)
                {
                    continue;
                }

                List<PT1xpos> validSamples = (orderedSamples ?? new List<PT1xpos>())
                    .Where(sample => IsValidTemperatureValue(GetTemperatureValue(sample, useMax)))
                    .ToList();
                // Clearing, rather than leaving old points, keeps a stale curve from showing when
                // a sensor has no valid data.
                if (validSamples.Count == 0)
                {
                    temperaturePointSeries.Points.Clear();
                    continue;
                }

                List<PT1xpos> rangeSamples = validSamples;
                if (visibleStart.HasValue && visibleEnd.HasValue && visibleEnd.Value > visibleStart.Value)
                {
                    ulong startTimestamp = (ulong)new DateTimeOffset(visibleStart.Value).ToUnixTimeMilliseconds();
                    ulong endTimestamp = (ulong)new DateTimeOffset(visibleEnd.Value).ToUnixTimeMilliseconds();
                    List<PT1xpos> windowedSamples = validSamples.Where(sample => sample.timestamp >= startTimestamp && sample.timestamp <= endTimestamp).ToList();
                    // Neighbours are searched among valid samples only. They lie strictly outside
                    // the window, so they cannot duplicate a windowed sample and need no check.
                    int sampleBeforeRangeIndex = validSamples.FindLastIndex(sample => sample.timestamp < startTimestamp);
                    if (sampleBeforeRangeIndex >= 0)
                    {
                        windowedSamples.Insert(0, validSamples[sampleBeforeRangeIndex]);
                    }

                    int sampleAfterRangeIndex = validSamples.FindIndex(sample => sample.timestamp > endTimestamp);
                    if (sampleAfterRangeIndex >= 0)
                    {
                        windowedSamples.Add(validSamples[sampleAfterRangeIndex]);
                    }

                    if (windowedSamples.Count == 0)
                    {
                        windowedSamples.Add(validSamples.OrderBy(sample => Math.Abs((long)(sample.timestamp - startTimestamp))).First());
                    }

                    rangeSamples = windowedSamples;
                }

                List<PT1xpos> displaySamples = BuildTemperatureDisplaySamples(rangeSamples, useMax, targetPointCount);
                temperaturePointSeries.Points.DataBindXY(displaySamples.Select(sample => DateTimeOffset.FromUnixTimeMilliseconds((long)sample.timestamp).LocalDateTime).ToArray(),
                    displaySamples.Select(sample => GetTemperatureValue(sample, useMax)).ToArray());
            }
        }
        finally
        {
            updatingTemperatureChartView = false;
        }
    }

    /// <summary>
    /// Passes the chosen sensor's reading as the value the generic thinner works on.
    /// </summary>
    private static List<PT1xpos> BuildTemperatureDisplaySamples(IReadOnlyList<PT1xpos> orderedSamples, bool useMax, int targetPointCount)
    {
        return BuildTimeSeriesDisplaySamples(orderedSamples, sample => GetTemperatureValue(sample, useMax), targetPointCount);
    }

    /// <summary>
    /// Keeps the shape of the curve while reducing points. The time span is split into
    /// targetPointCount/2 equal buckets, and each bucket contributes its first, minimum, maximum
    /// and last samples, so peaks survive thinning. Input must be in ascending timestamp order, and
    /// output stays in that order.
    /// </summary>
    private List<VxPos> BuildVelocityDisplaySamples(IReadOnlyList<VxPos> orderedSamples, int targetPointCount)
    {
        if (orderedSamples == null || orderedSamples.Count == 0)
        {
            return new List<VxPos>();
        }

        // Small inputs are returned unchanged, as a copy.
        if (orderedSamples.Count <= targetPointCount)
        {
            return orderedSamples.ToList();
        }

        ulong startTimestamp = orderedSamples[0].timestamp;
        ulong endTimestamp = orderedSamples[orderedSamples.Count - 1].timestamp;
        // Given ascending order, this means every sample shares one timestamp, so time buckets are
        // meaningless and a fixed stride is used instead. For example, 5000 samples with a target
        // of 1000 keep every fifth sample.
        if (endTimestamp <= startTimestamp)
        {
            return orderedSamples
                .Where((sample, sampleIndex) => sampleIndex % Math.Max(1, orderedSamples.Count / targetPointCount) == 0)
                .ToList();
        }

        // For example, 10000 samples spanning 0 to 9999 ms with a target of 1000 give 500 buckets
        // of (9999 + 1) / 500 = 20 ms each. The +1 makes the span include its last millisecond,
        // and the 1.0 floor keeps buckets at least one millisecond wide.
        int bucketCount = Math.Max(1, targetPointCount / 2);
        double bucketDuration = Math.Max(1.0, (endTimestamp - startTimestamp + 1.0) / bucketCount);
        List<VxPos> displaySamples = new List<VxPos>(targetPointCount + 2);
        int sampleIndex = 0;

        for (int bucketIndex = 0; bucketIndex < bucketCount && sampleIndex < orderedSamples.Count; bucketIndex++)
        {
            ulong bucketStart = startTimestamp + (ulong)(bucketIndex * bucketDuration);
            // The final bucket ends one past the last timestamp, so the last sample is always
            // inside it despite rounding of bucket edges.
            ulong bucketEnd = bucketIndex == bucketCount - 1 ? endTimestamp + 1 : startTimestamp + (ulong)((bucketIndex + 1) * bucketDuration);
            // Skips samples that fell before this bucket's start because of truncation of the
            // fractional bucket edges.
            if (orderedSamples[sampleIndex].timestamp < bucketStart)
            {
                while (sampleIndex < orderedSamples.Count && orderedSamples[sampleIndex].timestamp < bucketStart)
                {
                    sampleIndex++;
                }
            }
            if (sampleIndex >= orderedSamples.Count)
            {
                break;
            }

            // The bucket starts with its first sample as both minimum and maximum. A bucket that
            // turns out empty still emits that one sample, which lies in a later bucket.
            int firstIndex = sampleIndex;
            double minimumVelocity = orderedSamples[sampleIndex].Velocity;
            double maximumVelocity = orderedSamples[sampleIndex].Velocity;
            int minimumIndex = sampleIndex;
            int maximumIndex = sampleIndex;

            while (sampleIndex < orderedSamples.Count && orderedSamples[sampleIndex].timestamp < bucketEnd)
            {
                double velocity = orderedSamples[sampleIndex].Velocity;
                if (velocity < minimumVelocity)
                {
                    minimumVelocity = velocity;
                    minimumIndex = sampleIndex;
                }

                if (velocity > maximumVelocity)
                {
                    maximumVelocity = velocity;
                    maximumIndex = sampleIndex;
                }

                sampleIndex++;
            }

            // Distinct drops repeated indices when first, extreme and last coincide, and sorting
            // keeps the four picks in time order. Each bucket therefore adds one to four points,
            // so output can reach about twice targetPointCount.
            int lastIndex = Math.Max(firstIndex, sampleIndex - 1);
            foreach (int sampleToAdd in new[] { firstIndex, minimumIndex, maximumIndex, lastIndex }.Distinct().OrderBy(value => value))
            {
                displaySamples.Add(orderedSamples[sampleToAdd]);
            }
        }

        // If no bucket produced a point, the whole input is returned rather than an empty chart.
        return displaySamples.Count > 0 ? displaySamples : orderedSamples.ToList();
    }
}
