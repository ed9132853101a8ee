/*
 * Carries the fields of one JSON message body; the message handler deserializes each payload into
 * it and reads every property.
 */
namespace MQTT_Client
{
    public class JsonTempData
    {
        public string macno { get; set; }
        public string model { get; set; }
        public string irdata { get; set; }
        public string shift { get; set; }
        public string image { get; set; }
    }
}
