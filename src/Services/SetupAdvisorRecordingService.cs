/*
 * Records live telemetry to a file in the version 4 layout that RecordingFileService reads. Start
 * launches Record on a background task, and StopAsync cancels it and awaits it, so exceptions from
 * Record, such as a failed SDK connection, are observed only by StopAsync. Record writes a
 * 380-byte header, including the setup block from RecordingSetupCodec, then polls for samples
 * about every 16 ms and appends one 100-byte record per new tick.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using SetupAdvisor.Models;

namespace SetupAdvisor.Services;

public sealed class SetupAdvisorRecordingService
{
    private const int HeaderSize = 380;
    private const int RecordSize = 100;

    private CancellationTokenSource? _cancellation;
    private Task? _recordingTask;

    /// <summary>
    /// False once the task ends, even by a fault, so Start can run again before StopAsync sees the
    /// error.
    /// </summary>
    public bool IsRecording => _recordingTask is { IsCompleted: false };
    public string? CurrentPath { get; private set; }

    public void Start(string path, SetupSnapshot setup)
    {
        if (IsRecording)
        {
            throw new InvalidOperationException("Er loopt al een recording.");
        }

        _cancellation = new CancellationTokenSource();
        CurrentPath = path;
        _recordingTask = Task.Run(() => Record(path, setup, _cancellation.Token));
    }

    public async Task StopAsync()
    {
        if (_cancellation is null || _recordingTask is null)
        {
            return;
        }

        _cancellation.Cancel();
        try
        {
            // ConfigureAwait(true) resumes on the caller's context; the finally clears state even
            // when the awaited task faulted and rethrows.
            await _recordingTask.ConfigureAwait(true);
        }
        finally
        {
            _cancellation.Dispose();
            _cancellation = null;
            _recordingTask = null;
        }
    }

    private static async Task Record(string path, SetupSnapshot setup, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var client = new IrsdkTelemetryClient();
        // The file is created only after the connection succeeds, so a failed connect leaves no
        // empty recording behind.
        if (!client.Connect())
        {
            throw new InvalidOperationException("iRacing SDK is niet beschikbaar of je staat niet op de baan.");
        }

        using var stream = File.Create(path);
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: false);
        WriteHeader(writer, setup);

        var stopwatch = Stopwatch.StartNew();
        // int.MinValue makes the first sample read count as new; later reads with an unchanged
        // tick are skipped, so each tick is written once.
        var lastTick = int.MinValue;
        while (!cancellationToken.IsCancellationRequested)
        {
            if (client.TryReadSample(out var sample) && sample.Tick != lastTick)
            {
                lastTick = sample.Tick;
                WriteRecord(writer, sample, (ulong)(stopwatch.Elapsed.TotalMilliseconds * 1000.0));
            }

            try
            {
                // Cancellation interrupts the delay and exits the loop; disposing the writer then
                // flushes and closes the file.
                await Task.Delay(16, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static void WriteHeader(BinaryWriter writer, SetupSnapshot setup)
    {
        writer.Write("SSHREC1\0"u8.ToArray());
        writer.Write((uint)4);
        writer.Write((uint)HeaderSize);
        writer.Write((uint)RecordSize);
        writer.Write((uint)60);
        writer.Write((ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        WriteFixedString(writer, setup.CarPath ?? "iRacing", 64);
        WriteFixedString(writer, "SetupAdvisor", 64);
        WriteFixedString(writer, "SetupAdvisor", 64);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        writer.Write(0);
        // The sixth integer setting is 100 and the others are 0; an impact value of 0 makes the
        // loader reuse the texture value.
        writer.Write(100);
        writer.Write(0f);
        writer.Write(0f);
        writer.Write(0f);
        writer.Write(0f);
        writer.Write(0f);
        writer.Write(0);
        RecordingSetupCodec.Encode(writer, setup);
    }

    private static void WriteRecord(BinaryWriter writer, TelemetrySample sample, ulong elapsedMicros)
    {
        writer.Write(elapsedMicros);
        writer.Write(sample.Tick);
        writer.Write(sample.Speed);
        writer.Write(sample.SteeringAngle);
        writer.Write(sample.SteeringTorque);
        writer.Write(sample.VelocityX);
        writer.Write(sample.VelocityY);
        writer.Write(sample.LongitudinalAccel);
        writer.Write(sample.LateralAccel);
        writer.Write(sample.YawRate);
        writer.Write(sample.Brake);
        writer.Write(sample.Throttle);
        writer.Write(0f);
        writer.Write(0f);
        writer.Write(0f);
        writer.Write(0f);
        writer.Write(0f);
        writer.Write(0f);
        // Force fields are zero and the crash protection scale is 1; brake precedes throttle to
        // match the loader's order.
        writer.Write(1f);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((byte)(sample.AbsActive ? 1 : 0));
        writer.Write(sample.LapDistPct);
        writer.Write((byte)0);
        writer.Write(sample.AltitudeMeters);
        writer.Write(sample.PitchRadians);
        writer.Write(sample.VerticalAccel);
    }

    private static void WriteFixedString(BinaryWriter writer, string value, int length)
    {
        var bytes = new byte[length];
        // The buffer is zero-filled, at most length - 1 characters are encoded, and the zero bytes
        // that follow end the string for ReadFixedString.
        Encoding.UTF8.GetBytes(value, 0, Math.Min(value.Length, length - 1), bytes, 0);
        writer.Write(bytes);
    }
}
