// Stand-in for the speech recogniser SDK's audio format (the SDK is not served here): the stand-in
// recogniser reads text, so the format is not used.
namespace Microsoft.Speech.AudioFormat {
    public enum EncodingFormat { Pcm }

    public class SpeechAudioFormatInfo {
        public SpeechAudioFormatInfo(EncodingFormat encodingFormat, int samplesPerSecond, int bitsPerSample, int channelCount, int averageBytesPerSecond, int blockAlign, byte[] formatSpecificData) {
        }
    }
}
