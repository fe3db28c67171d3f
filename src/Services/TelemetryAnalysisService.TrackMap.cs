/*
 * Builds a drawable track map from a recording's GPS samples: a path string on a 640 by 640
 * canvas, plus markers for correction, bottoming and driving-style spots.
 * SelectRepresentativeTrackMapPoints picks one well-covered lap (or all valid samples) and orders
 * it by lap distance. BuildTrackMap projects latitude and longitude to metres, rotates the shape
 * with RotateToBestSquareFit, then scales and centres it. BuildMapPathData turns the canvas points
 * into path commands, and BuildTrackMapMarkers pins each event to the canvas point with the
 * closest lap percentage. All marker builders add to one shared list, so each ResolveMarkerOffset
 * call sees every marker placed before it.
 */
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    private static TrackMapResult BuildTrackMap(RecordingData recording, IReadOnlyList<CorrectionEvent> events, SetupTuningIntent intent, IReadOnlyList<AdviceCard> drivingStyleCards)
    {
        var points = SelectRepresentativeTrackMapPoints(recording);

        // Twenty points is the minimum for a map; SelectRepresentativeTrackMapPoints returns an
        // empty list when no sample passes its filter, so that case also ends here.
        if (points.Count < 20)
        {
            return BuildEmptyTrackMap("Geen trackmap beschikbaar: deze telemetrie bevat geen bruikbare GPS-posities.");
        }

        // Converts degrees to approximate metres (about 111320 per degree of longitude at the
        // equator, 110540 per degree of latitude), shrinking longitude by the cosine of the mean
        // latitude; at 50° that factor is about 0.643, so 0.001° of longitude is about 72 m
        // against about 111 m for latitude.
        var averageLatitudeRadians = points.Average(point => point.Latitude) * Math.PI / 180.0;
        var minLatitude = points.Min(point => point.Latitude);
        var minLongitude = points.Min(point => point.Longitude);
        var projectedPoints = points
            .Select(point => new MapProjectedPoint(
                X: (point.Longitude - minLongitude) * Math.Cos(averageLatitudeRadians) * 111320.0,
                Y: (point.Latitude - minLatitude) * 110540.0,
                LapPercent: point.LapPercent,
                ElapsedMicros: point.ElapsedMicros))
            .ToList();

        projectedPoints = RotateToBestSquareFit(projectedPoints);

        var minX = projectedPoints.Min(point => point.X);
        var maxX = projectedPoints.Max(point => point.X);
        var minY = projectedPoints.Min(point => point.Y);
        var maxY = projectedPoints.Max(point => point.Y);
        // The floor of 1 keeps the scale division finite when all points lie on a line or on one
        // spot.
        var width = Math.Max(1.0, maxX - minX);
        var height = Math.Max(1.0, maxY - minY);
        var availableSize = 604.0; // trek iets in t.o.v. 640 zodat lijn aan randen blijft
        // One scale for both axes keeps the shape undistorted; e.g. 800 m by 400 m gives scale
        // 0.755, drawn size 604 by 302, offsetX 18 and offsetY 169, centring it on the canvas.
        var scale = Math.Min(availableSize / width, availableSize / height);
        var offsetX = (640.0 - width * scale) / 2.0;
        var offsetY = (640.0 - height * scale) / 2.0;

        var canvasPoints = projectedPoints
            .Select(point => new MapCanvasPoint(
                X: offsetX + (point.X - minX) * scale,
                Y: 640.0 - (offsetY + (point.Y - minY) * scale),
                LapPercent: point.LapPercent,
                ElapsedMicros: point.ElapsedMicros))
            .ToList();
        var pathData = BuildMapPathData(canvasPoints);
        var markers = BuildTrackMapMarkers(events, canvasPoints, intent, drivingStyleCards);
        var statusText = markers.Count == 0
            ? "Trackmap gemaakt uit GPS op een representatieve ronde. Er zijn geen duidelijke correctiemarkers om te tonen."
            : $"Trackmap gemaakt uit GPS op een representatieve ronde. Markers tonen de {markers.Count} duidelijkste plekken met correcties.";

        return new TrackMapResult
        {
            HasMap = true,
            StatusText = statusText,
            PathData = pathData,
            Markers = markers
        };
    }

    private static List<MapSourcePoint> SelectRepresentativeTrackMapPoints(RecordingData recording)
    {
        // Drops samples with out-of-range coordinates, coordinates within 0.0001 of zero, lap
        // fractions outside 0..1, or speed of 2 or less.
        var validSamples = recording.Samples
            .Where(sample => sample.LatitudeDegrees is >= -90.0 and <= 90.0
                && sample.LongitudeDegrees is >= -180.0 and <= 180.0
                && Math.Abs(sample.LatitudeDegrees) > 0.0001
                && Math.Abs(sample.LongitudeDegrees) > 0.0001
                && sample.LapDistPct is >= 0f and <= 1f
                && sample.Speed > 2f)
            .ToList();

        if (validSamples.Count == 0)
        {
            return [];
        }

        // Kies de ronde met de beste dekking (minstens 100 samples, 82% van de ronde en
        // 20 seconden). Zonder zo'n ronde gebruiken we alle geldige samples.
        var representativeLap = validSamples
            .Where(sample => sample.LapCompleted >= 0)
            .GroupBy(sample => sample.LapCompleted)
            .Select(group =>
            {
                // Time order makes the first and last entries the lap's start and end for the
                // duration below; the clamp at zero keeps the duration from going negative.
                var lapSamples = group.OrderBy(sample => sample.ElapsedMicros).ToList();
                double minLapPct = lapSamples.Min(sample => sample.LapDistPct);
                double maxLapPct = lapSamples.Max(sample => sample.LapDistPct);
                var coverage = maxLapPct - minLapPct;
                var duration = lapSamples.Count >= 2
                    ? TimeSpan.FromMicroseconds(Math.Max(0, (long)lapSamples[^1].ElapsedMicros - (long)lapSamples[0].ElapsedMicros))
                    : TimeSpan.Zero;

                return new { Samples = lapSamples, Coverage = coverage, Duration = duration };
            })
            .Where(item => item.Samples.Count >= 100 && item.Coverage >= 0.82 && item.Duration >= TimeSpan.FromSeconds(20))
            .OrderByDescending(item => item.Coverage)
            .ThenByDescending(item => item.Samples.Count)
            .Select(item => item.Samples)
            .FirstOrDefault();

        // FirstOrDefault yields null when no lap meets all three thresholds, so the map falls back
        // to every valid sample; among qualifying laps the highest coverage wins and the sample
        // count breaks ties.
        return BuildLapDistanceOrderedMapPoints(representativeLap ?? validSamples);
    }

    private static List<MapSourcePoint> BuildLapDistanceOrderedMapPoints(IReadOnlyList<TelemetrySample> samples)
    {
        // LapDistPct loopt van 0 naar 1. We tekenen niet in tijdsvolgorde, maar sorteren op
        // LapDistPct, zodat de lijn de vorm van de baan volgt. Punten die minder dan 0,08%
        // van de ronde na het vorige punt liggen, slaan we over.
        var orderedSamples = samples
            .OrderBy(sample => sample.LapDistPct)
            .ThenBy(sample => sample.ElapsedMicros)
            .ToList();

        var points = new List<MapSourcePoint>();
        // Starting at negative infinity, together with the Count check, guarantees the first
        // sample is always kept.
        var lastPercent = double.NegativeInfinity;

        foreach (var sample in orderedSamples)
        {
            var lapPercent = sample.LapDistPct * 100.0;
            // The gap is measured from the last kept point, not the previous sample: 10.00%,
            // 10.05% and 10.09% keep 10.00 and 10.09.
            if (lapPercent - lastPercent < 0.08 && points.Count > 0)
            {
                continue;
            }

            points.Add(new MapSourcePoint(sample.LatitudeDegrees, sample.LongitudeDegrees, lapPercent, sample.ElapsedMicros));
            lastPercent = lapPercent;
        }

        // If thinning leaves fewer than 20 points, every ordered sample is returned unthinned
        // instead.
        return points.Count >= 20
            ? points
            : orderedSamples.Select(sample => new MapSourcePoint(sample.LatitudeDegrees, sample.LongitudeDegrees, sample.LapDistPct * 100.0, sample.ElapsedMicros)).ToList();
    }

    private static string BuildMapPathData(IReadOnlyList<MapCanvasPoint> points)
    {
        const int maximumPoints = 900;
        // Integer division sets the stride: 2000 points give step 2 and keep 1000, while anything
        // under 1800 gives step 1 and keeps all.
        var step = Math.Max(1, points.Count / maximumPoints);
        var sampled = points
            .Where((_, index) => index % step == 0)
            .ToList();

        // The first point becomes an SVG-style move command "M x,y" and the rest line commands "L
        // x,y", formatted with one decimal and the invariant culture so the decimal separator is
        // always a dot.
        return string.Join(" ", sampled.Select((point, index) =>
            string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{(index == 0 ? "M" : "L")} {point.X:F1},{point.Y:F1}")));
    }

    /// <summary>
    /// Tries 36 angles from 0° to 175° in 5° steps around the centroid and keeps the rotation whose
    /// bounding box is closest to square; because angle 0 beats the initial negative infinity, the
    /// result is always centred on the centroid even when no rotation helps.
    /// </summary>
    private static List<MapProjectedPoint> RotateToBestSquareFit(IReadOnlyList<MapProjectedPoint> points)
    {
        var centerX = points.Average(point => point.X);
        var centerY = points.Average(point => point.Y);
        var bestScore = double.NegativeInfinity;
        var bestRotatedPoints = points.ToList();

        for (var angleDegrees = 0; angleDegrees < 180; angleDegrees += 5)
        {
            var radians = angleDegrees * Math.PI / 180.0;
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            var rotatedPoints = points
                .Select(point =>
                {
                    var shiftedX = point.X - centerX;
                    var shiftedY = point.Y - centerY;
                    return new MapProjectedPoint(
                        shiftedX * cos - shiftedY * sin,
                        shiftedX * sin + shiftedY * cos,
                        point.LapPercent,
                        point.ElapsedMicros);
                })
                .ToList();

            var width = Math.Max(1.0, rotatedPoints.Max(point => point.X) - rotatedPoints.Min(point => point.X));
            var height = Math.Max(1.0, rotatedPoints.Max(point => point.Y) - rotatedPoints.Min(point => point.Y));
            // The ratio is 1 for a square box and 0.5 for 800 by 400; the small log-area term only
            // separates near-equal ratios, and the strict comparison keeps the earliest angle on
            // an exact tie.
            var ratioScore = Math.Min(width, height) / Math.Max(width, height);
            var areaScore = width * height;
            var score = ratioScore + Math.Log(areaScore) * 0.001;

            if (score > bestScore)
            {
                bestScore = score;
                bestRotatedPoints = rotatedPoints;
            }
        }

        return bestRotatedPoints;
    }

    private static IReadOnlyList<TrackMapMarker> BuildTrackMapMarkers(
        IReadOnlyList<CorrectionEvent> events,
        IReadOnlyList<MapCanvasPoint> canvasPoints,
        SetupTuningIntent intent,
        IReadOnlyList<AdviceCard> drivingStyleCards)
    {
        var markerEvents = SelectTrackMapMarkerEvents(events);
        var markers = new List<TrackMapMarker>();

        for (var index = 0; index < markerEvents.Count; index++)
        {
            var correctionEvent = markerEvents[index];
            // canvasPoints holds at least 20 points here because BuildTrackMap returns early
            // otherwise, so First cannot run on an empty sequence.
            var nearestPoint = canvasPoints
                .OrderBy(point => Math.Abs(point.LapPercent - correctionEvent.LapPercent))
                .First();
            var markerNumber = index + 1;
            var advice = BuildMarkerAdvice(correctionEvent, markerNumber, intent);
            // The offset depends on markers already in the list, so markers placed earlier keep
            // their spot and later ones move around them.
            var offset = ResolveMarkerOffset(markers, nearestPoint.X, nearestPoint.Y);

            // Position is the nearest canvas point minus 9 px on each axis, plus the resolved
            // offset.
            markers.Add(new TrackMapMarker
            {
                X = nearestPoint.X - 9 + offset.OffsetX,
                Y = nearestPoint.Y - 9 + offset.OffsetY,
                Label = markerNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Detail = $"{DescribePhaseShort(correctionEvent.Phase)} rond {correctionEvent.LapPercent:F0}% lap",
                PhaseLabel = PhaseLabel(correctionEvent.Phase),
                MarkerKind = "Setup",
                MarkerGroup = PhaseLabel(correctionEvent.Phase),
                Shape = "Circle",
                Severity = correctionEvent.PeakSeverity,
                Fill = PhaseColor(correctionEvent.Phase),
                Stroke = "#07111F",
                StrokeThickness = 2,
                Opacity = 1.0,
                AdviceTitle = advice.Title,
                AdviceSummary = FormatAdviceText(advice.Summary),
                AdviceWhy = FormatAdviceText(advice.Why),
                AdviceConfidence = advice.Confidence
            });
        }

        // Bottoming markers are added before driving-style markers, so the driving-style ones are
        // offset against both earlier groups.
        AddBottomingTrackMapMarkers(markers, events, canvasPoints, intent);
        AddDrivingStyleTrackMapMarkers(markers, canvasPoints, drivingStyleCards);

        return markers;
    }

    private static void AddBottomingTrackMapMarkers(
        List<TrackMapMarker> markers,
        IReadOnlyList<CorrectionEvent> events,
        IReadOnlyList<MapCanvasPoint> canvasPoints,
        SetupTuningIntent intent)
    {
        var bottomingNumber = 1;
        // Events are bucketed into 2% lap bands by rounding half the percentage (37.2 goes to 38,
        // 39.1 to 40); each band keeps its most severe event, and at most 8 bands are shown, in
        // lap order.
        foreach (var correctionEvent in events
            .Where(item => item.LapPercent >= 0 && item.LapPercent <= 100 && HasBottomingSuspicion(item))
            .GroupBy(item => Math.Round(item.LapPercent / 2.0) * 2.0)
            .Select(group => group.OrderByDescending(item => item.PeakSeverity).First())
            .OrderBy(item => item.LapPercent)
            .Take(8))
        {
            var nearestPoint = canvasPoints
                .OrderBy(point => Math.Abs(point.LapPercent - correctionEvent.LapPercent))
                .First();
            var offset = ResolveMarkerOffset(markers, nearestPoint.X, nearestPoint.Y);
            // Labels run B1, B2 and so on in lap-position order, separate from the numeric labels
            // of the correction markers.
            var label = "B" + bottomingNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var advice = BuildBottomingMarkerAdvice(correctionEvent, label, intent);

            markers.Add(new TrackMapMarker
            {
                X = nearestPoint.X - 9 + offset.OffsetX,
                Y = nearestPoint.Y - 9 + offset.OffsetY,
                Label = label,
                Detail = $"Bottoming verdacht rond {correctionEvent.LapPercent:F0}% lap",
                PhaseLabel = "Bottoming",
                MarkerKind = "Setup",
                MarkerGroup = "Bottoming",
                Shape = "Triangle",
                Severity = correctionEvent.PeakSeverity,
                Fill = "#EF4444",
                Stroke = "#07111F",
                StrokeThickness = 2,
                Opacity = 1.0,
                AdviceTitle = advice.Title,
                AdviceSummary = FormatAdviceText(advice.Summary),
                AdviceWhy = FormatAdviceText(advice.Why),
                AdviceConfidence = advice.Confidence
            });

            bottomingNumber++;
        }
    }
}
