using System;
namespace App.Licensing
{
    /// <summary>
    /// Licence status returned by LicenseManager.GetLicenseStatusAsync; each setter stores one
    /// value for the licence dialog to read.
    /// </summary>
    internal sealed class ScanRecord
    {
        public Level Level { get; private set; } = Level.Unknown;

        public string? Message { get; private set; }

        public DateTime? ValidUntil { get; private set; }

        public DateTime? GraceUntil { get; private set; }

        public DateTime? StartedOn { get; private set; }

        public void Mode(Level level) => Level = level;

        public void Mode(string message) => Message = message;

        public void Mode(DateTime validUntil) => ValidUntil = validUntil;

        public void Name(DateTime graceUntil) => GraceUntil = graceUntil;

        public void Started(DateTime? started) => StartedOn = started;
    }
}
