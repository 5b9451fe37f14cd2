// A plain stand-in for the mobile-payment gateway, for tests and tries on this machine only. It
// checks Sign as the library makes it and keeps trades in memory; it does only what the library's
// Payment, Cancel, Refund and Inquiry requests need.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class Gateway
    {
        private class Trade
        {
            public string TradeNo;
            public long Amount;
            public string Status;
        }

        private static readonly string[] TradeTypes = { "Payment", "Cancel", "Refund", "Inquiry" };

        private readonly HttpListener listener = new HttpListener();
        private readonly string basePath;
        private readonly string testKey;
        private readonly Dictionary<string, Trade> trades = new Dictionary<string, Trade>();
        private int count;

        public Gateway(string prefix, string testKey)
        {
            listener.Prefixes.Add(prefix);
            basePath = new Uri(prefix).AbsolutePath;
            this.testKey = testKey;
        }

        // Usage: Gateway.exe http://127.0.0.1:5080/ YOUR_TEST_MERCHANT_KEY
        public static void Main(string[] args)
        {
            new Gateway(args[0], args[1]).Start();
            Console.WriteLine("Gateway stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                // {key or Test}/{trade type} below the prefix
                var segments = context.Request.Url.AbsolutePath.Substring(basePath.Length).Split('/');
                if (context.Request.HttpMethod != "POST" || segments.Length != 2 || !TradeTypes.Contains(segments[1]))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var key = segments[0] == "Test" ? testKey : segments[0];
                var answer = Answer(segments[1], key, body);
                var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Answer(string tradeType, string key, string body)
        {
            var fields = JsonConvert.DeserializeObject<Dictionary<string, object>>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            var sign = fields.ContainsKey("Sign") ? fields["Sign"] as string : null;
            fields.Remove("Sign");
            var sorted = fields.OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sorted, Formatting.None) + key));
                if (sign != string.Concat(hash.Select(b => b.ToString("x2"))))
                {
                    return Status("101", "Sign mismatch");
                }
            }

            var merchantTradeNo = fields["MerchantTradeNo"] as string ?? string.Empty;
            Trade trade;
            switch (tradeType)
            {
                case "Payment":
                    if (trades.ContainsKey(merchantTradeNo))
                    {
                        return Status("102", "Repeated trade");
                    }
                    trade = new Trade
                    {
                        TradeNo = DateTime.Now.ToString("yyyyMMddHHmmss") + (++count).ToString("D4"),
                        Amount = Convert.ToInt64(fields["TradeAmount"]),
                        Status = "Paid"
                    };
                    trades[merchantTradeNo] = trade;
                    return Status("000", "Paid", trade);
                case "Cancel":
                    if (!trades.TryGetValue(merchantTradeNo, out trade))
                    {
                        return Status("103", "Unknown trade");
                    }
                    if (trade.Status != "Paid")
                    {
                        return Status("104", "Trade is " + trade.Status);
                    }
                    trade.Status = "Cancelled";
                    return Status("000", "Cancelled", trade);
                case "Refund":
                    trade = trades.Values.FirstOrDefault(t => t.TradeNo == fields["TradeNo"] as string);
                    if (trade == null)
                    {
                        return Status("103", "Unknown trade");
                    }
                    if (trade.Status != "Paid")
                    {
                        return Status("104", "Trade is " + trade.Status);
                    }
                    if (Convert.ToInt64(fields["TradeAmount"]) > trade.Amount)
                    {
                        return Status("105", "Amount larger than paid");
                    }
                    trade.Status = "Refunded";
                    return Status("000", "Refunded", trade);
                default:
                    if (fields["InquiryType"] as string != "P")
                    {
                        return Status("106", "Unknown InquiryType");
                    }
                    if (!trades.TryGetValue(merchantTradeNo, out trade))
                    {
                        return Status("103", "Unknown trade");
                    }
                    return Status("000", "Found", trade);
            }
        }

        private static JObject Status(string code, string desc, Trade trade = null)
        {
            var answer = new JObject { ["StatusCode"] = code, ["StatusDesc"] = desc };
            if (trade != null)
            {
                answer["TradeNo"] = trade.TradeNo;
                answer["TradeStatus"] = trade.Status;
                answer["TradeAmount"] = trade.Amount;
            }
            return answer;
        }
    }
}
