/*
 * Checks the SoundLevelProtocol Analyse helpers against fixed byte arrays. The request builders
 * must give 65-byte packets, and WriteSettings must pack a _Member's settings into byte 2 after
 * command 0x56. The decoders must turn meter reply bytes back into _Member fields, or accept or
 * reject a reply by its second byte.
 */
using System.Collections.Generic;
using SoundLevelProtocol;
using Xunit;

namespace SoundLevelProtocol.Tests
{
    public class AnalyseTests
    {
        /// <summary>
        /// Each request is 65 bytes: report ID 0, the command byte, then filler 35.
        /// </summary>
        [Fact]
        public void RequestPacketsCarryTheirCommandAndFiller()
        {
            // Each packet is keyed by its expected command byte, so every builder is checked
            // against its own command.
            var packets = new Dictionary<byte, List<byte>>
            {
                { 0xb3, Analyse.ReadPoint() },
                { 0xb5, Analyse.HandshakeHistory() },
                { 0xc4, Analyse.ReadHistory() },
            };
            foreach (var packet in packets)
            {
                Assert.Equal(65, packet.Value.Count);
                Assert.Equal(0, packet.Value[0]);
                Assert.Equal(packet.Key, packet.Value[1]);
                // GetRange(2, 63) covers every byte after the command up to index 64, the last
                // one.
                Assert.All(packet.Value.GetRange(2, 63), b => Assert.Equal(35, b));
            }
        }

        [Fact]
        public void WriteSettingsPacksModeMaxWeightingAndRange()
        {
            var set = new Analyse._Member { Mode = "FAST", Max = "MAX", Weighting = "C", Range = 3 };
            List<byte> packet = Analyse.WriteSettings(set);
            Assert.Equal(65, packet.Count);
            Assert.Equal(0x56, packet[1]);
            Assert.Equal(0x73, packet[2]);
            // Only byte 2 carries the settings; from byte 3 on the packet is filler again.
            Assert.All(packet.GetRange(3, 62), b => Assert.Equal(35, b));

            // SLOW, no MAX (the client leaves it unset) and A weighting set no bit.
            set = new Analyse._Member { Mode = "SLOW", Weighting = "A", Range = 2 };
            Assert.Equal(0x02, Analyse.WriteSettings(set)[2]);
        }

        [Fact]
        public void AnalysisReadPointDecodesValueAndFlags()
        {
            // The expected values equal bytes 1 and 2 read as a signed big-endian 16-bit number
            // divided by ten: 0x028A is 650, giving 65.0, and 0xFF9C is -100, giving -10.0.
            Analyse._Member member = Analyse.AnalysisReadPoint(new byte[] { 0x00, 0x02, 0x8A, 0x40, 0, 0, 0, 0, 0 });
            Assert.Equal(65.0f, member.MeaValue);
            Assert.Equal(0, member.Bat);
            Assert.Equal("FAST", member.Mode);
            // A Max that is not set decodes to an empty string, not to null.
            Assert.Equal("", member.Max);
            Assert.Equal("A", member.Weighting);
            Assert.Equal(0, member.Range);

            member = Analyse.AnalysisReadPoint(new byte[] { 0x00, 0xFF, 0x9C, 0xB4, 0, 0, 0, 0, 0 });
            Assert.Equal(-10.0f, member.MeaValue);
            Assert.Equal(1, member.Bat);
            Assert.Equal("SLOW", member.Mode);
            Assert.Equal("MAX", member.Max);
            Assert.Equal("C", member.Weighting);
            Assert.Equal(4, member.Range);
        }

        [Fact]
        public void RepliesAreAcceptedOnlyByTheirSecondByte()
        {
            // Only the second byte decides; the same command byte placed first is rejected.
            Assert.True(Analyse.IsCorrect(new byte[] { 0x00, 0xc4 }));
            Assert.False(Analyse.IsCorrect(new byte[] { 0xc4, 0xef }));
            Assert.True(Analyse.AnswerBackHistory(new byte[] { 0x00, 0xef }));
            Assert.False(Analyse.AnswerBackHistory(new byte[] { 0xef, 0xc4 }));
        }

        [Fact]
        public void AnalysisReadHistoryHeaderDecodesBcdTimeAndDate()
        {
            // The expected strings read byte 4 as the hour, byte 3 as the minute and byte 2 as the
            // second, and bytes 7, 6 and 5 as the year after 2000, the month and the day, all as
            // BCD with leading zeros dropped: 0x24 gives 2024.
            Analyse._Member member = Analyse.AnalysisReadHistoryHeader(
                new byte[] { 0xFD, 0x50, 0x09, 0x05, 0x13, 0x09, 0x05, 0x24 });
            Assert.Equal("13:5:9", member.Time);
            Assert.Equal("2024-5-9", member.Date);
            Assert.Equal("FAST", member.Mode);
            Assert.Equal("C", member.Weighting);
            Assert.Equal("", member.Max);

            // A first byte of 0xFE instead of 0xFD leaves Time, Date and Mode null.
            member = Analyse.AnalysisReadHistoryHeader(new byte[] { 0xFE, 0x50, 0x09, 0x05, 0x13, 0x09, 0x05, 0x24 });
            Assert.Null(member.Time);
            Assert.Null(member.Date);
            Assert.Null(member.Mode);
        }
    }
}
