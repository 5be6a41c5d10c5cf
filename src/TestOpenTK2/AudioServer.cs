/*
 * Plays a looping propeller sound and a one-shot explosion through OpenAL on a background thread.
 * Start launches the thread, which opens an audio context, loads both wave clips with LoadWave and
 * GetSoundFormat, and then refreshes OpenAL every 30 ms. Callers pass the source and listener
 * position and velocity through AdjustPositions. Those fields are shared with the loop under
 * myLock. Explode raises a flag that the loop sees on its next pass; the loop plays the explosion
 * to its end and then clears the flag, so IsExploding stays true until the clip finishes.
 */
using System;
using System.Threading;
using OpenTK.Audio;
using OpenTK.Audio.OpenAL;
using System.IO;
using OpenTK;
namespace TestOpenTK2 {
  /// <summary>
  /// Making use of a dedicated thread class for refreshing sound to emulate
  /// continuous emission
  /// </summary>
  public class AudioServer {
    #region Members

    static readonly string propFilename = StarterKit.Game.MEDIA_FOLDER + "Prop.wav";
    static readonly string explosionFilename = StarterKit.Game.MEDIA_FOLDER + "explosion.wav";

    /// <summary>
    /// Guards the four vector fields below, which AdjustPositions writes and the audio loop reads.
    /// </summary>
    private Object myLock = new Object();

    /// <summary>
    /// Set by Explode and cleared only by the audio loop once the explosion clip stops playing.
    /// </summary>
    private bool explosionOccuring = false;
    private Vector3 sourcePos;
    private Vector3 sourceVel;
    private Vector3 listenerPos;
    private Vector3 listenerVel;

    #endregion

    #region Methods
    static byte[] LoadWave(Stream stream, out int channels, out int bits, out int rate) {
      if (stream == null)
        throw new ArgumentNullException("stream");

      // Disposing the BinaryReader also closes the stream, so the FileStream opened by the caller
      // is released here.
      using (BinaryReader reader = new BinaryReader(stream)) {
        // RIFF header
        string signature = new string(reader.ReadChars(4));
        if (signature != "RIFF")
          throw new NotSupportedException("Specified stream is not a wave file.");

        int riff_chunck_size = reader.ReadInt32();

        string format = new string(reader.ReadChars(4));
        if (format != "WAVE")
          throw new NotSupportedException("Specified stream is not a wave file.");

        // WAVE header
        string format_signature = new string(reader.ReadChars(4));
        if (format_signature != "fmt ")
          throw new NotSupportedException("Specified wave file is not supported.");

        int format_chunk_size = reader.ReadInt32();
        int audio_format = reader.ReadInt16();
        int num_channels = reader.ReadInt16();
        int sample_rate = reader.ReadInt32();
        int byte_rate = reader.ReadInt32();
        int block_align = reader.ReadInt16();
        int bits_per_sample = reader.ReadInt16();

        // The "data" tag is expected directly after the fmt fields read above; any other chunk in
        // that place throws.
        string data_signature = new string(reader.ReadChars(4));
        if (data_signature != "data")
          throw new NotSupportedException("Specified wave file is not supported.");

        int data_chunk_size = reader.ReadInt32();

        channels = num_channels;
        bits = bits_per_sample;
        rate = sample_rate;

        // Asks for the full stream length, but ReadBytes stops at end of stream, so the result is
        // every byte after the data size field.
        return reader.ReadBytes((int)reader.BaseStream.Length);
      }
    }

    /// <summary>
    /// Thread safe adjust position of source and listener
    /// </summary>
    /// <param name="sourcePos"></param>
    /// <param name="sourceVel"></param>
    /// <param name="listenerPos"></param>
    /// <param name="listenerVel"></param>
    public void AdjustPositions(Vector3 sourcePos, Vector3 sourceVel, Vector3 listenerPos, Vector3 listenerVel) {
      lock (myLock) {
        //Adjust position
        this.sourcePos = sourcePos;
        this.sourceVel = sourceVel;
        this.listenerPos = listenerPos;
        this.listenerVel = listenerVel;

      }
    }

    /// <summary>
    /// Calculate sound format
    /// </summary>
    /// <param name="channels"></param>
    /// <param name="bits"></param>
    /// <returns></returns>
    static ALFormat GetSoundFormat(int channels, int bits) {
      switch (channels) {
        // Any bit depth other than 8 is treated as 16-bit; for example, 2 channels at 16 bits
        // gives Stereo16, and 3 channels throws.
        case 1: return bits == 8 ? ALFormat.Mono8 : ALFormat.Mono16;
        case 2: return bits == 8 ? ALFormat.Stereo8 : ALFormat.Stereo16;
        default: throw new NotSupportedException("The specified sound format is not supported.");
      }
    }

    /// <summary>
    /// Start audio server thread
    /// </summary>
    public void Start() {
      // Marked as a background thread so the endless audio loop does not keep the process alive.
      new Thread(delegate() { ThreadStart(); }) { IsBackground = true }.Start();
    }

    public void Explode() {
      explosionOccuring = true;
    }

    public bool IsExploding() {
      return explosionOccuring;
    }
    /// <summary>
    /// Refresh loop for audio
    /// </summary>
    private void ThreadStart() {
      using (new AudioContext()) {
        int propSound = AL.GenBuffer();
        int propSource = AL.GenSource();

        int explosionSound = AL.GenBuffer();
        int explosionSource = AL.GenSource();

        int bits, channels, rate;
        byte[] myWaveData = LoadWave(File.Open(propFilename, FileMode.Open), out channels, out bits, out rate);
        AL.BufferData(propSound, GetSoundFormat(channels, bits), myWaveData, myWaveData.Length, rate);
        myWaveData = LoadWave(File.Open(explosionFilename, FileMode.Open), out channels, out bits, out rate);
        AL.BufferData(explosionSound, GetSoundFormat(channels, bits), myWaveData, myWaveData.Length, rate);

        AL.Source(propSource, ALSourcei.Buffer, propSound);
        // Only the propeller source loops; the explosion source plays once, so its state
        // eventually leaves Playing.
        AL.Source(propSource, ALSourceb.Looping, true);

        AL.Source(explosionSource, ALSourcei.Buffer, explosionSound);
        AL.SourcePlay(propSource);

        // Runs until the process ends, so the AudioContext from the using block is never disposed.
        while (true) {
          lock (myLock) {
            AL.Source(propSource, ALSource3f.Position, ref sourcePos);
            AL.Source(propSource, ALSource3f.Velocity, ref sourceVel);

            AL.Listener(ALListener3f.Position, ref listenerPos);
            AL.Listener(ALListener3f.Velocity, ref listenerVel);
          }

          // While the explosion plays, position updates stop, the listener is moved to the origin,
          // and the loop polls every 30 ms until the clip ends before it resumes the propeller.
          if ( explosionOccuring ) {
            AL.SourceStop(propSource);
            Vector3 zero = Vector3.Zero;
            AL.Listener(ALListener3f.Position, ref zero);
            AL.Listener(ALListener3f.Velocity, ref zero);
            AL.SourcePlay(explosionSource);
            int current;
            do {
              Thread.Sleep(30);
              AL.GetSource(explosionSource, ALGetSourcei.SourceState, out current);
            } while ( current == (int)ALSourceState.Playing );
            explosionOccuring = false;
            AL.SourcePlay(propSource);
          }
          Thread.Sleep(30);
        }
      }
    }
    #endregion
  }
}
