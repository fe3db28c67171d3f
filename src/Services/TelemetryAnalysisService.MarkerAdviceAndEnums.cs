/*
 * Declares private nested types for the analysis service: a record holding four advice strings,
 * and enums classifying axle, elevation and roughness.
 */
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed partial class TelemetryAnalysisService
{
    private readonly record struct MarkerAdvice(string Title, string Summary, string Why, string Confidence);

    private enum SuspensionAxleFocus
    {
        /// <summary>
        /// Being first, this is the value an uninitialized field of this enum holds.
        /// </summary>
        Unknown,
        Front,
        Rear
    }

    private enum TrackElevationKind
    {
        None,
        Compression,
        Crest
    }

    private enum TrackRoughnessKind
    {
        Mixed,
        Rough,
        Smooth
    }
}
