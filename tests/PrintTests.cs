/*
 * Exercises MessageProcess's print side without a printer. Process queues a preview job and raises
 * OnShake, and Clear empties the queue. The two layout methods are called on a bitmap's Graphics,
 * first measuring and then drawing, so their returned heights and the drawn pixels can be checked.
 */
using System;
using System.Drawing;
using System.Linq;
using client_qrmaster;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    // Print jobs: the queue behind the window's list, and the two card layouts.
    public class PrintTests
    {
        private const string Room = "{\"hotel_name\":\"Seaview\",\"owner\":\"Li Lei\",\"room_name\":\"801\",\"start_time\":\"2026-12-13 14:00\",\"end_time\":\"2026-12-14 12:00\",\"tips\":\"Hold the code to the reader on the door\",\"card_data\":\"A1 B2 C3 D4 E5\"}";

        static PrintTests()
        {
            Workdir.Enter();
        }

        [Fact]
        public void RoomJobWaitsInTheQueueUntilCleared()
        {
            MessageProcess mp = MessageProcess.Instance;
            int shakes = 0;
            // Counting OnShake raises shows which runs took the preview path. The handler is
            // removed in finally because MessageProcess is one shared instance.
            ShakePrintPreview_Handler shake = () => shakes++;
            mp.OnShake += shake;
            try
            {
                JObject args = JObject.Parse(Room);
                args["preview"] = true;
                Assert.True(mp.Process(new JObject { ["cmd"] = "print_qrmaster_room", ["args"] = args }));
                Assert.Equal(1, shakes);
                // The last row is the job just added; its args column holds the job's arguments as
                // JSON text.
                var row = mp.GetQueue().Rows.Cast<System.Data.DataRow>().Last();
                Assert.Equal("Seaview", (string)JObject.Parse((string)row["args"])["hotel_name"]);

                // Printed at once: no shake, not left waiting (this machine cannot print, status 2).
                args["preview"] = false;
                // Counted before the second run, so an equal count afterwards means the direct
                // print added no waiting row.
                int waiting = mp.GetQueue().Rows.Count;
                mp.Process(new JObject { ["cmd"] = "print_qrmaster_room", ["args"] = args });
                Assert.Equal(1, shakes);
                Assert.Equal(waiting, mp.GetQueue().Rows.Count);

                mp.Clear();
                Assert.Equal(0, mp.GetQueue().Rows.Count);
            }
            finally
            {
                mp.OnShake -= shake;
            }
        }

        [Fact]
        public void RoomLayoutMeasuresWhatItDrawsWithTheCodeInItsBox()
        {
            JObject args = JObject.Parse(Room);
            using (Bitmap page = new Bitmap(600, 1000))
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.Red);
                // With true the method only measures; the measure and draw calls must return the
                // same height.
                int measured = MessageProcess.Instance.print_qrmaster_room(g, args, true);
                int drawn = MessageProcess.Instance.print_qrmaster_room(g, args, false);
                Font italic = new Font("微软雅黑", 6, FontStyle.Bold | FontStyle.Italic);
                StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                // The tips height depends on font rendering, so the expected total measures it
                // here rather than fixing a number.
                int tips = Convert.ToInt32(g.MeasureString((string)args["tips"], italic, new SizeF(600, 600), center).Height);

                Assert.Equal(measured, drawn);
                Assert.Equal(72 + 270 + 4 * 48 + tips, drawn);
                // The 252-pixel square from (174, 72) must be fully painted, holding both black
                // and white with no red. The pixel just left of it at x 173 keeps the red
                // background.
                var box = from x in Enumerable.Range(174, 252) from y in Enumerable.Range(72, 252) select page.GetPixel(x, y).ToArgb();
                Assert.Contains(Color.Black.ToArgb(), box);
                Assert.Contains(Color.White.ToArgb(), box);
                Assert.DoesNotContain(Color.Red.ToArgb(), box);
                Assert.Equal(Color.Red.ToArgb(), page.GetPixel(173, 150).ToArgb());
            }
        }

        /// <summary>
        /// Card types 0, 4 and 6 give three, five and four 48-pixel lines over the same base, so
        /// the card type decides how many optional lines the layout adds.
        /// </summary>
        [Theory]
        [InlineData(0, 72 + 270 + 3 * 48)]
        [InlineData(4, 72 + 270 + 5 * 48)]
        [InlineData(6, 72 + 270 + 4 * 48)]
        public void MasterLayoutShowsPeriodsAndEndDateByCardType(int cardType, int height)
        {
            JObject args = JObject.Parse("{\"hotel_name\":\"Seaview\",\"owner\":\"Han Mei\",\"lost\":true,\"time_periods\":\"08:00-18:00\",\"end_date\":\"2027-01-01\",\"remark\":\"-\",\"card_data\":\"0102\"}");
            args["card_type"] = cardType;
            using (Bitmap page = new Bitmap(600, 1000))
            using (Graphics g = Graphics.FromImage(page))
            {
                Assert.Equal(height, MessageProcess.Instance.print_qrmaster_master(g, args, true));
                Assert.Equal(height, MessageProcess.Instance.print_qrmaster_master(g, args, false));
            }
        }
    }
}
