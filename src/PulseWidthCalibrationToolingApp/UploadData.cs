/*
 * Holds one record: an integer index and five float readings, all set by one constructor and
 * writable afterwards.
 */
namespace PulseWidthCalibrationToolingApp
{
    public struct UploadData
    {
        public int index { get; set; }
        public float distance { get; set; }
        public float velocity { get; set; }
        public float pulsewidth { get; set; }
        public float temperature { get; set; }
        public float hv { get; set; }

        /// <summary>
        /// Parameters map to properties in order; a default instance instead leaves every value
        /// zero.
        /// </summary>
        public UploadData(int index, float distance, float velocity, float pulsewidth, float temperature, float hv)
        {
            this.index = index;
            this.distance = distance;
            this.velocity = velocity;
            this.pulsewidth = pulsewidth;
            this.temperature = temperature;
            this.hv = hv;
        }
    }
}
