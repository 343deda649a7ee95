/*
 * Turns its command-line arguments into one call on Analyse and prints the outcome. The first
 * argument picks the command: read, handshake, history and settings print a built packet as hex,
 * while point, answer and header decode hex bytes given after the command and print their fields.
 * The exit code is 1 for an unknown or missing command and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoundLevelProtocol;

namespace SoundLevelProtocol.Example
{
    /// <summary>
    /// Prints what Analyse builds or decodes for the command and hex bytes on the command line.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            // Settings is skipped because its arguments such as FAST are not hex and
            // Convert.ToByte would throw a FormatException; every other command parses its
            // trailing arguments, so 0A 1f gives bytes 10 and 31.
            byte[] bytes = command == "settings" ? null : args.Skip(1).Select(a => Convert.ToByte(a, 16)).ToArray();

            switch (command)
            {
                case "read":
                    Print(Analyse.ReadPoint());
                    break;
                case "handshake":
                    Print(Analyse.HandshakeHistory());
                    break;
                case "history":
                    Print(Analyse.ReadHistory());
                    break;
                case "settings":
                    // Needs four arguments after the command or the indexing throws; the range is
                    // decimal text for byte.Parse, 0 to 255.
                    Analyse._Member set = new Analyse._Member();
                    set.Mode = args[1];
                    set.Max = args[2];
                    set.Weighting = args[3];
                    set.Range = byte.Parse(args[4]);
                    Print(Analyse.WriteSettings(set));
                    break;
                case "point":
                    Analyse._Member point = Analyse.AnalysisReadPoint(bytes);
                    Console.WriteLine("value {0} battery {1} mode {2} max {3} weighting {4} range {5} correct {6}",
                        point.MeaValue, point.Bat, point.Mode, point.Max, point.Weighting, point.Range,
                        Analyse.IsCorrect(bytes));
                    break;
                case "answer":
                    Console.WriteLine("accepted {0}", Analyse.AnswerBackHistory(bytes));
                    break;
                case "header":
                    Analyse._Member header = Analyse.AnalysisReadHistoryHeader(bytes);
                    Console.WriteLine("time {0} date {1} battery {2} mode {3} max {4} weighting {5} range {6}",
                        header.Time, header.Date, header.Bat, header.Mode, header.Max, header.Weighting, header.Range);
                    break;
                default:
                    Console.WriteLine("usage: read | handshake | history | settings FAST|SLOW MAX|- A|C RANGE | point HEX... | answer HEX... | header HEX...");
                    return 1;
            }
            return 0;
        }

        /// <summary>
        /// Writes a packet as hex bytes on one line.
        /// </summary>
        static void Print(List<byte> packet)
        {
            // X2 pads each byte to two upper-case digits, so 10 prints as 0A.
            Console.WriteLine(string.Join(" ", packet.Select(b => b.ToString("X2"))));
        }
    }
}
