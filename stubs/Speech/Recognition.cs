// Stand-in for the speech recogniser SDK (not served here): it hears text, not sound. Each line read
// from the audio stream is matched to the loaded grammar's nearest phrase by edit distance, with the
// confidence 1 - distance / the longer length.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Speech.AudioFormat;

namespace Microsoft.Speech.Recognition {
    public class RecognizerInfo {
        internal RecognizerInfo(string id, string name, CultureInfo culture, IDictionary<string, string> additionalInfo) {
            Id = id;
            Name = name;
            Culture = culture;
            AdditionalInfo = additionalInfo;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public CultureInfo Culture { get; private set; }
        public IDictionary<string, string> AdditionalInfo { get; private set; }
    }

    public class Choices {
        internal readonly List<string> Phrases = new List<string>();

        public void Add(params string[] phrases) {
            Phrases.AddRange(phrases);
        }
    }

    public class GrammarBuilder {
        internal readonly List<string> Phrases = new List<string>();

        public CultureInfo Culture { get; set; }

        public void Append(Choices alternateChoices) {
            Phrases.AddRange(alternateChoices.Phrases);
        }
    }

    public class Grammar {
        internal readonly string[] Phrases;

        public Grammar(GrammarBuilder builder) {
            Phrases = builder.Phrases.ToArray();
        }
    }

    public enum RecognizeMode { Multiple }

    public class RecognitionResult {
        internal RecognitionResult(string text, float confidence) {
            Text = text;
            Confidence = confidence;
        }

        public string Text { get; private set; }
        public float Confidence { get; private set; }
    }

    public class SpeechHypothesizedEventArgs : EventArgs {
        public RecognitionResult Result { get; internal set; }
    }

    public class SpeechRecognizedEventArgs : EventArgs {
        public RecognitionResult Result { get; internal set; }
    }

    public class SpeechRecognitionRejectedEventArgs : EventArgs {
        public RecognitionResult Result { get; internal set; }
    }

    public class SpeechRecognitionEngine : IDisposable {
        private static readonly RecognizerInfo textRecognizer = new RecognizerInfo("KinectStandIn-en-US", "Kinect stand-in recognizer (typed text)",
            new CultureInfo("en-US"), new Dictionary<string, string> { { "Kinect", "True" } });

        private readonly List<string> phrases = new List<string>();
        private TextReader input;
        private volatile bool recognizing;
        // All engines hear the one standard input, so a line read by a stopped engine's thread goes
        // to the engine that recognizes now.
        private static volatile SpeechRecognitionEngine hearing;

        public event EventHandler<SpeechHypothesizedEventArgs> SpeechHypothesized;
        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<SpeechRecognitionRejectedEventArgs> SpeechRecognitionRejected;

        /// <summary>
        /// The recognizerId is ignored here, so any id builds an engine; the real engine throws
        /// ArgumentException when no installed recogniser has that id.
        /// </summary>
        public SpeechRecognitionEngine(string recognizerId) {
        }

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers() {
            // This stub always reports this one fixed recogniser, whatever is installed; the real
            // method lists the recognisers installed on the machine.
            return new List<RecognizerInfo> { textRecognizer }.AsReadOnly();
        }

        public void LoadGrammar(Grammar grammar) {
            phrases.AddRange(grammar.Phrases);
        }

        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat) {
            input = new StreamReader(audioSource);
        }

        public void RecognizeAsync(RecognizeMode mode) {
            recognizing = true;
            hearing = this;
            new Thread(Recognize) { IsBackground = true }.Start();
        }

        public void RecognizeAsyncStop() {
            recognizing = false;
        }

        public void Dispose() {
            recognizing = false;
        }

        private void Recognize() {
            string line;
            while (recognizing && (line = input.ReadLine()) != null) {
                if (hearing.recognizing) {
                    hearing.Hear(line);
                }
            }
        }

        private void Hear(string line) {
            string heard = line.Trim().ToLowerInvariant();
            if (SpeechHypothesized != null) {
                SpeechHypothesized(this, new SpeechHypothesizedEventArgs { Result = new RecognitionResult(heard, 0) });
            }
            string nearest = phrases.OrderBy(phrase => Distance(heard, phrase)).First();
            RecognitionResult result = new RecognitionResult(nearest, 1.0f - Distance(heard, nearest) / (float)Math.Max(heard.Length, nearest.Length));
            // The 0.5 cut between recognised and rejected belongs to this stub; the real engine
            // decides rejection from its own acoustic scoring.
            if (result.Confidence >= 0.5f) {
                if (SpeechRecognized != null) {
                    SpeechRecognized(this, new SpeechRecognizedEventArgs { Result = result });
                }
            } else if (SpeechRecognitionRejected != null) {
                SpeechRecognitionRejected(this, new SpeechRecognitionRejectedEventArgs { Result = result });
            }
        }

        /// <summary>
        /// Levenshtein distance: the fewest insertions, deletions and substitutions that turn a into b.
        /// </summary>
        private static int Distance(string a, string b) {
            int[] row = Enumerable.Range(0, b.Length + 1).ToArray();
            for (int i = 1; i <= a.Length; i++) {
                int diagonal = row[0];
                row[0] = i;
                for (int j = 1; j <= b.Length; j++) {
                    int above = row[j];
                    row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                    diagonal = above;
                }
            }
            return row[b.Length];
        }
    }
}
