/*
 * Holds one GPS fix and parses it from a text-track sample. Byte 1 of the sample gives the text
 * length and the text starts at byte 2. Blank text yields a no-fix object, and text that does not
 * match the recording pattern throws FormatException.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Mp4Parser.Tracks
{
    public class GpsData
    {
        /// <summary>
        /// Groups: 1 date and time with a 2- or 4-digit year, 2 N or S, 3 latitude, 4 E or W, 5
        /// longitude, 6 the three digits after S as speed.
        /// </summary>
        private static readonly Regex recordingFormat = new Regex(@"(\d{2,4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})-([NS])(\d+.\d+)-([EW])(\d+.\d+)-S(\d{3})");

        #region Public Properties

        /// <summary>
        /// The parameterless constructor keeps HasFix false, which ToString prints as "No fix".
        /// </summary>
        public bool HasFix { get; private set; } = false;
        public DateTime Time { get; private set; } = new DateTime();
        public double Latitude { get; private set; } = 0;
        public double Longitude { get; private set; } = 0;
        public double Speed { get; private set; } = 0;
        #endregion

        #region Constructors

        public GpsData()
        {
        }

        public GpsData(DateTime time, double latitude, double longitude, double speed)
        {
            HasFix = true;
            Time = time;
            Latitude = latitude;
            Longitude = longitude;
            Speed = speed;
        }

        public override string ToString() => HasFix
                ? $"Time: {Time:O}, Latitude: {Latitude:f8}°, Longitude: {Longitude:f8}°, Speed: {Speed} km/h"
                : "No fix";

        public static GpsData ParseRecordingFormat(ReadOnlySpan<byte> data)
        {
            // The declared length must fit after the 2-byte prefix; for example a 10-byte span
            // allows a length of up to 8.
            if (data.Length < 2 || data[1] > data.Length - 2)
                throw new FormatException("GPS data has unexpected length");

            byte length = data[1];
            string str = System.Text.Encoding.ASCII.GetString(data.Slice(2, length).ToArray());
            // Empty or whitespace-only text is a sample without a fix, not an error.
            if (str.Trim() == "")
            {
                return new GpsData();
            }

            Match match = recordingFormat.Match(str);
            if (!match.Success)
                throw new FormatException("GPS data has unexpected format");

            var timeText = match.Groups[1].Value;
            var latitudeDirection = match.Groups[2].Value;
            var latitudeText = match.Groups[3].Value;
            var longitudeDirection = match.Groups[4].Value;
            var longitudeText = match.Groups[5].Value;
            var speedText = match.Groups[6].Value;

            // The TryParse results are ignored; a value that fails to parse stays 0.
            double.TryParse(latitudeText, NumberStyles.Any, CultureInfo.InvariantCulture, out double latitudeDouble);
            double.TryParse(longitudeText, NumberStyles.Any, CultureInfo.InvariantCulture, out double longitudeDouble);
            double.TryParse(speedText, NumberStyles.Any, CultureInfo.InvariantCulture, out double speedDouble);

            // South and west become negative, so N12.5 and W3.25 give 12.5 and -3.25.
            return new GpsData(
                DateTime.ParseExact(timeText, new[] { "yyyy-MM-dd HH:mm:ss", "yy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None),
                latitudeDouble * (latitudeDirection == "S" ? -1 : 1),
                longitudeDouble * (longitudeDirection == "W" ? -1 : 1),
                speedDouble);
        }
        #endregion
    }
}
