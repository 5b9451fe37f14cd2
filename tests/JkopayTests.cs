/*
 * Runs Jkopay's four trade calls and Ping against an in-process Stubs.Gateway and checks the
 * key=value lines they return. The gateway starts once, on a loopback port that was free at that
 * moment, and lives for the whole test run. Every test then shares that gateway and a single
 * Jkopay instance. Each test gets a fresh merchant trade number, so trades kept in the gateway's
 * memory never clash. Log files are read while they may still be open elsewhere.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MultiplePayment;
using Xunit;

namespace MultiplePayment.Tests
{
    // One class, so the tests that set the process-wide JKOPAY_* variables never run in parallel.
    public class JkopayTests
    {
        /// <summary>
        /// Static initializers run in textual order, so the gateway is listening before the shared
        /// Jkopay exists.
        /// </summary>
        private static readonly string gatewayUrl = StartGateway();
        private static readonly Jkopay jkopay = new Jkopay();

        /// <summary>
        /// xUnit builds a new instance for each test, so both URLs are reset before every test.
        /// Without this, the tests that point JKOPAY_UAT_URL at a bad address would break the tests
        /// that run after them.
        /// </summary>
        public JkopayTests()
        {
            Environment.SetEnvironmentVariable("JKOPAY_UAT_URL", gatewayUrl);
            Environment.SetEnvironmentVariable("JKOPAY_PRD_URL", gatewayUrl);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a port. The listener is stopped straight away, so the
        /// port is free but nothing listens on it until someone binds it again.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string StartGateway()
        {
            // Kept without a trailing slash so tests can append a path. HttpListener itself needs
            // the prefix to end in '/', which is why one is added for the gateway.
            var url = "http://127.0.0.1:" + FreePort();
            new Stubs.Gateway(url + "/", "YOUR_TEST_MERCHANT_KEY").Start();
            return url;
        }

        /// <summary>
        /// Trims '\r' so CRLF text works. It takes the first line that starts with "key=", so for
        /// "Code=0000" and key Code it returns "0000". First throws when no line matches, which
        /// fails the test.
        /// </summary>
        private static string Field(string ini, string key)
        {
            return ini.Split('\n').Select(line => line.TrimEnd('\r')).First(line => line.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets this read a log even while it is still open for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private string Pay(string merchantKey, string merchantTradeNo)
        {
            return jkopay.Pay(merchantKey, "M001", "S001", "Store", "", merchantTradeNo, "POS1", "20261213", "11:30:00", "CARD", 100, 0, "", "", "");
        }

        private string Cancel(string merchantTradeNo)
        {
            return jkopay.Cancel("", "M001", "S001", "Store", "", merchantTradeNo, "POS1", "20261213", "11:30:00", "CARD", 100, 0, "", "", "");
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. A fresh value each time keeps the
        /// gateway's repeated-trade check from firing across tests.
        /// </summary>
        private static string NewTradeNo()
        {
            return Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void Ping_NamesLogFolderAndWritesDailyLog()
        {
            var ini = jkopay.Ping();

            var folder = Field(ini, "LogDirectory");
            Assert.True(Directory.Exists(folder));
            // The second line of Ping's answer must already appear in today's log file, which is
            // named log-yyyyMMdd.log.
            Assert.Contains(ini.Split('\n')[1], ReadShared(Path.Combine(folder, "log-" + DateTime.Now.ToString("yyyyMMdd") + ".log")));
        }

        [Fact]
        public void BadDateOrTime_Answers9004WithTradeType_AndLogsToErrorLog()
        {
            // Each call carries one bad date or time: a hyphenated date, hour 25, month 13, and an
            // empty time for Inquiry.
            var results = new[]
            {
                Tuple.Create("Payment", jkopay.Pay("", "M001", "S001", "Store", "", "A1", "POS1", "2026-12-13", "11:30", "CARD", 100, 0, "", "", "")),
                Tuple.Create("Cancel", jkopay.Cancel("", "M001", "S001", "Store", "", "A1", "POS1", "20261213", "25:00", "CARD", 100, 0, "", "", "")),
                Tuple.Create("Refund", jkopay.Refund("", "M001", "S001", "Store", "", "A1", "POS1", "20261332", "11:30", "T1", 100, "", "", "")),
                Tuple.Create("Inquiry", jkopay.Inquiry("", "M001", "S001", "P", "", "A1", "POS1", "20261213", "")),
            };

            foreach (var result in results)
            {
                Assert.Equal("9004", Field(result.Item2, "Code"));
                Assert.Equal(result.Item1, Field(result.Item2, "TradeType"));
            }
            var errorLog = Path.Combine(Field(jkopay.Ping(), "LogDirectory"), "error.log");
            Assert.Contains("[Error] [Refund]日期格式異常:20261332 11:30", ReadShared(errorLog));

            // A second instance in the same process still writes to error.log.
            new Jkopay().Inquiry("", "M001", "S001", "P", "", "A2", "POS1", "20261213", "99:99");
            Assert.Contains("[Error] [Inquiry]日期格式異常:20261213 99:99", ReadShared(errorLog));
        }

        [Fact]
        public void Pay_WithoutMerchantKey_IsPaidOnTestPath()
        {
            var ini = Pay("", NewTradeNo());

            Assert.Equal("True", Field(ini, "Success"));
            Assert.Equal("0000", Field(ini, "Code"));
            Assert.NotEmpty(Field(ini, "TradeNo"));
        }

        [Fact]
        public void Pay_WithMerchantKey_IsSignedWithThatKey()
        {
            // A non-empty key becomes the gateway path's first segment, and the gateway checks
            // Sign against that key.
            Assert.Equal("0000", Field(Pay("MERCHANT-KEY-1", NewTradeNo()), "Code"));
        }

        [Fact]
        public void Cancel_OfPaidTrade_IsAccepted_ThenRefused()
        {
            var merchantTradeNo = NewTradeNo();
            Pay("", merchantTradeNo);

            Assert.Equal("0000", Field(Cancel(merchantTradeNo), "Code"));
            // The gateway now holds the trade as Cancelled, so the second cancel is refused. The
            // test only requires a code that starts with 0 but is not 0000.
            var again = Field(Cancel(merchantTradeNo), "Code");
            Assert.StartsWith("0", again);
            Assert.NotEqual("0000", again);
        }

        [Fact]
        public void Refund_WithTradeNoFromPay_IsAccepted()
        {
            var merchantTradeNo = NewTradeNo();
            var tradeNo = Field(Pay("", merchantTradeNo), "TradeNo");

            // Refund finds the trade by the gateway's TradeNo, not by merchant trade number. 100
            // does not exceed the paid amount of 100.
            var ini = jkopay.Refund("", "M001", "S001", "Store", "", merchantTradeNo, "POS1", "20261213", "11:30", tradeNo, 100, "", "", "");

            Assert.Equal("0000", Field(ini, "Code"));
        }

        [Fact]
        public void Inquiry_AfterPay_AnswersThatTrade_AndSendsTheGivenType()
        {
            var merchantTradeNo = NewTradeNo();
            var tradeNo = Field(Pay("", merchantTradeNo), "TradeNo");

            var ini = jkopay.Inquiry("", "M001", "S001", "P", "", merchantTradeNo, "POS1", "20261213", "11:30");
            Assert.Equal("0000", Field(ini, "Code"));
            Assert.Equal(tradeNo, Field(ini, "TradeNo"));

            // The gateway refuses any InquiryType other than P, so only the echoed InquiryType is
            // checked.
            var other = jkopay.Inquiry("", "M001", "S001", "R", "", merchantTradeNo, "POS1", "20261213", "11:30");
            Assert.Equal("R", Field(other, "InquiryType"));
        }

        [Fact]
        public void Pay_OnHttpError_ReturnsFollowUpInquiry()
        {
            // The gateway's base path is "/", so a request to /missing/Test/Payment splits into
            // three segments and gets a 404. The result is expected to come from a follow-up
            // Inquiry with code 1404.
            Environment.SetEnvironmentVariable("JKOPAY_UAT_URL", gatewayUrl + "/missing");

            var ini = Pay("", NewTradeNo());

            Assert.Equal("Inquiry", Field(ini, "TradeType"));
            Assert.Equal("1404", Field(ini, "Code"));
        }

        [Fact]
        public void Trade_WithUnreachableOrSilentGateway_Answers9001Or9003WithMerchantTradeNo()
        {
            // Nothing listens on this port, so the connection is refused.
            Environment.SetEnvironmentVariable("JKOPAY_UAT_URL", "http://127.0.0.1:" + FreePort());
            var merchantTradeNo = NewTradeNo();

            var unreachable = Cancel(merchantTradeNo);
            Assert.Equal("9001", Field(unreachable, "Code"));
            Assert.Equal(merchantTradeNo, Field(unreachable, "MerchantTradeNo"));

            // Accepts the connection and never answers, so Cancel's 5 second timeout elapses.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Without AcceptTcpClient, the OS still queues incoming connections in the backlog,
            // yet no bytes are ever sent back.
            silent.Start();
            Environment.SetEnvironmentVariable("JKOPAY_UAT_URL", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            try
            {
                Assert.Equal("9003", Field(Cancel(merchantTradeNo), "Code"));
            }
            finally
            {
                // Runs even when the assertion fails, so the port is released.
                silent.Stop();
            }
        }
    }
}
