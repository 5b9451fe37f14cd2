/*
 * Exposes JKOPay payment, cancel, refund and inquiry operations to COM callers and returns each
 * outcome as INI-style text. Each public method parses the POS date and time, fills a request
 * object, and calls its Post method. Post builds a signed JSON body from the request dictionary,
 * sends it to the gateway over HTTP, and wraps the reply or the error in a ServiceResult, which
 * ToIni then renders. All classes log through the global Serilog logger, which the Jkopay
 * constructor configures. That logger state is shared by the whole process.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using MultiplePayment.Jkopays;
using Serilog.Sinks.File;
using Serilog;
using Serilog.Events;

namespace MultiplePayment
{
    /// <summary>
    /// COM clients reach this class only through IJkopay, because ClassInterfaceType.None generates
    /// no class interface. Every trade method returns plain INI text rather than an object.
    /// </summary>
    [Guid("19FA8E85-8CC3-4BF8-B88D-D60A9EF5705C")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class Jkopay : IJkopay
    {
        /// <summary>
        /// This holds the Logs folder next to the executing assembly. It is set once in the
        /// constructor and is only read by Ping.
        /// </summary>
        private string logDirectory = string.Empty;

        public Jkopay()
        {
            // The folder is resolved from the assembly location, not the current directory, so
            // logs land beside the DLL whichever process hosts it.
            string curDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            logDirectory = Path.Combine(curDir, "Logs");
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }
            // Each instance replaces the global Serilog logger, so the most recently constructed
            // instance decides the log settings for the whole process; the previous one is closed
            // first so that its files are free for the new sinks.
            Log.CloseAndFlush();
            // The first sink takes every level and starts a new file each day, with Serilog
            // inserting the day stamp before the extension and keeping the newest 7 files. The
            // second sink takes only Warning and above in a single file that never rolls. Both cap
            // a file at 1 GiB, and with rollOnFileSizeLimit false, Serilog stops writing to a file
            // once it reaches that size.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(
                    path: Path.Combine(logDirectory, "log-.log")
                    , restrictedToMinimumLevel: LogEventLevel.Verbose
                    , outputTemplate: "{Timestamp:HH:mm:ss.fff} [{Level}] {Message}{NewLine}{Exception}" //Log單行格式
                    , fileSizeLimitBytes: 1073741824
                    , rollOnFileSizeLimit: false
                    , flushToDiskInterval: TimeSpan.FromSeconds(1)
                    , rollingInterval: RollingInterval.Day
                    , retainedFileCountLimit: 7 //Log檔大於一天或其他時間間格時，最大保留幾個檔案不被刪除
                    , shared: false//是否開啟多Process讀取Log權限
                )
                .WriteTo.File(path: Path.Combine(logDirectory, "error.log" ),
                    restrictedToMinimumLevel: LogEventLevel.Warning,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level}] {Message}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1073741824,
                    rollOnFileSizeLimit: false,
                    flushToDiskInterval: TimeSpan.FromSeconds(1),
                    rollingInterval: RollingInterval.Infinite,
                    retainedFileCountLimit: 31,
                    shared: false
                )
                .CreateLogger();
        }

        /// <summary>
        /// Returns the log folder and the local time so a caller can confirm the COM object loads
        /// and can write logs. The same text also goes to the log.
        /// </summary>
        public string Ping()
        {
            string s = string.Format("LogDirectory={0}\nNow={1:yyyy/MM/dd HH:mm:ss}", logDirectory, DateTime.Now);
            Log.Information(s);
            return s;
        }

        /// <summary>
        /// The Payment request is sent first. If it gives no usable gateway status, the order is
        /// queried once, and that inquiry's result is returned instead of the payment's.
        /// </summary>
        public string Pay(string merchantKey, string merchantId, string storeId, string storeName, string gatewayTradeNo, string merchantTradeNo, string posId, string tradeDate, string tradeTime, string cardToken, int tradeAmount, int unRedeem, string remark, string extra1, string extra2)
        {
            // A date or time that fails to parse returns code 9004 at once, and no request is
            // sent.
            DateTime posTradeTime = StringToDateTime(tradeDate, tradeTime);
            if (posTradeTime == default(DateTime))
            {
                Log.Error("[Pay]日期格式異常:" + tradeDate + " " + tradeTime);
                var result = ServiceResult.Fail(TradeType.Payment, "9004", "日期格式異常:" + tradeDate + " " + tradeTime, string.Empty);
                return result.ToIni();
            }
            var request = new PaymentRequest(merchantKey, merchantId, storeId)
            {
                StoreName = storeName,
                GatewayTradeNo = gatewayTradeNo,
                MerchantTradeNo = merchantTradeNo,
                PosId = posId,
                PosTradeTime = posTradeTime,
                CardToken = cardToken,
                TradeAmount = tradeAmount,
                UnRedeem = unRedeem,
                Remark = remark,
                Extra1 = extra1,
                Extra2 = extra2,
                Extra3 = string.Empty
            };
            Log.Debug("[Payment]開始");
            // Post never throws. Transport and HTTP failures come back as a ServiceResult with a
            // code that does not start with "0".
            var serviceResult = request.Post();
            Log.Debug("[Payment]結束:\n\t傳入參數\n" + serviceResult.RequestString + "\n\t傳出參數\n" + serviceResult.ResponseString);
            //若post回應正常，且代碼非小於0開頭的訂單最後狀態異常者送出
            if (serviceResult.Success || serviceResult.Code.StartsWith("0"))
            {
                // Codes from a parsed gateway reply are always prefixed with "0", so this branch
                // returns any reply that carried a StatusCode, even a declined one such as "0101".
                // Codes from Fail ("1404", "9001"–"9003", "9999") and an empty code go on to the
                // inquiry.
                return serviceResult.ToIni();
            }
            //在返回报错时查询一次订单
            var inquiryType = "P";
            // Inquiry type "P" and the same trade numbers and POS time are reused. Only the
            // inquiry's own ServiceResult reaches the caller.
            return Inquiry(merchantKey, merchantId, storeId, inquiryType, gatewayTradeNo, merchantTradeNo, posId, tradeDate, tradeTime);
        }

        /// <summary>
        /// This follows the same steps as Pay, but the result is returned as is, with no follow-up
        /// inquiry. Post gives Cancel a 5-second timeout instead of 15.
        /// </summary>
        public string Cancel(string merchantKey, string merchantId, string storeId, string storeName, string gatewayTradeNo, string merchantTradeNo, string posId, string tradeDate, string tradeTime, string cardToken, int tradeAmount, int unRedeem, string remark, string extra1, string extra2)
        {
            DateTime posTradeTime = StringToDateTime(tradeDate, tradeTime);
            if (posTradeTime == default(DateTime))
            {
                Log.Error("[Cancel]日期格式異常:" + tradeDate + " " + tradeTime);
                var result = ServiceResult.Fail(TradeType.Cancel, "9004", "日期格式異常:" + tradeDate + " " + tradeTime, string.Empty);
                return result.ToIni();
            }
            var request = new CancelRequest(merchantKey, merchantId, storeId)
            {
                StoreName = storeName,
                GatewayTradeNo = gatewayTradeNo,
                MerchantTradeNo = merchantTradeNo,
                PosId = posId,
                PosTradeTime = posTradeTime,
                CardToken = cardToken,
                TradeAmount = tradeAmount,
                UnRedeem = unRedeem,
                Remark = remark,
                Extra1 = extra1,
                Extra2 = extra2,
                Extra3 = string.Empty
            };
            Log.Debug("[Cancel]開始");
            var serviceResult = request.Post();
            Log.Debug("[Cancel]結束:\n\t:傳入參數\n" + serviceResult.RequestString + "\n\t傳出參數\n" + serviceResult.ResponseString);

            return serviceResult.ToIni();
        }

        /// <summary>
        /// Unlike Pay and Cancel, this sends TradeNo in place of CardToken and has no UnRedeem
        /// field. It returns the result directly, with no inquiry.
        /// </summary>
        public string Refund(string merchantKey, string merchantId, string storeId, string storeName, string gatewayTradeNo, string merchantTradeNo, string posId, string tradeDate, string tradeTime, string tradeNo, int tradeAmount, string remark, string extra1, string extra2)
        {
            DateTime posTradeTime = StringToDateTime(tradeDate, tradeTime);
            if (posTradeTime == default(DateTime))
            {
                Log.Error("[Refund]日期格式異常:" + tradeDate + " " + tradeTime);
                var result = ServiceResult.Fail(TradeType.Refund, "9004", "日期格式異常:" + tradeDate + " " + tradeTime, string.Empty);
                return result.ToIni();
            }
            var request = new RefundRequest(merchantKey, merchantId, storeId)
            {
                StoreName = storeName,
                GatewayTradeNo = gatewayTradeNo,
                MerchantTradeNo = merchantTradeNo,
                PosId = posId,
                PosTradeTime = posTradeTime,
                TradeNo = tradeNo,
                TradeAmount = tradeAmount,
                Remark = remark,
                Extra1 = extra1,
                Extra2 = extra2,
                Extra3 = string.Empty
            };
            Log.Debug("[Refund]開始");
            var serviceResult = request.Post();
            Log.Debug("[Refund]結束::\n\t傳入參數\n" + serviceResult.RequestString + "\n\t傳出參數\n" + serviceResult.ResponseString);
            
            return serviceResult.ToIni();
        }

        /// <summary>
        /// Also called by Pay after a failed payment. The inquiry sends only the base fields plus
        /// InquiryType.
        /// </summary>
        public string Inquiry(string merchantKey, string merchantId, string storeId, string inquiryType, string gatewayTradeNo, string merchantTradeNo, string posId, string tradeDate, string tradeTime)
        {
            DateTime posTradeTime = StringToDateTime(tradeDate, tradeTime);
            if (posTradeTime==default(DateTime))
            {
                Log.Error("[Inquiry]日期格式異常:"+tradeDate+" "+tradeTime);
                var result = ServiceResult.Fail(TradeType.Inquiry, "9004", "日期格式異常:"+tradeDate+" "+tradeTime, string.Empty);
                return result.ToIni();
            }
            var request = new InquiryRequest(merchantKey, merchantId, storeId)
            {
                InquiryType = inquiryType, //PosInquiry 預設交易查詢的資料類別
                GatewayTradeNo = gatewayTradeNo,
                MerchantTradeNo = merchantTradeNo,
                PosId = posId,
                PosTradeTime = posTradeTime
            };
            Log.Debug("[Inquiry]開始");
            var serviceResult = request.Post();
            Log.Debug("[Inquiry]結束::\n\t傳入參數\n" + serviceResult.RequestString + "\n\t傳出參數\n" + serviceResult.ResponseString);

            return serviceResult.ToIni();
        }

        /// <summary>
        /// The date is expected as yyyyMMdd and the time as HH:mm:ss or HH:mm. For example, "14:05"
        /// with no seconds fails the first pattern and matches the second.
        /// </summary>
        private DateTime StringToDateTime(string date, string time)
        {
            string sTime = date + " " + time;
            DateTime dt;
            if (DateTime.TryParseExact(sTime, "yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt) == false)
            {
                // A failed TryParseExact leaves dt at default(DateTime), so when both patterns
                // fail the method returns that value. Callers treat it as the error signal.
                DateTime.TryParseExact(sTime, "yyyyMMdd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
            }
            // A genuine midnight on 0001-01-01 would also equal the default value, but no yyyyMMdd
            // input can produce it here except year 0001 itself.
            if (dt == default(DateTime))
            {
                Log.Error("DateTime轉型失敗:[" + sTime + "]");
            }
            return dt;
        }
    }

    namespace Jkopays
    {
        /// <summary>
        /// Adds card, amount and free-text fields to the base request. It is posted to the Payment
        /// endpoint.
        /// </summary>
        internal class PaymentRequest : Request, IRequest
        {
            public PaymentRequest(string merchantKey, string merchantId, string storeId)
                : base(merchantKey, merchantId, storeId)
            { }

            // 卡證綁定編號
            public string CardToken { get; set; }

            // 總交易金額(含可折抵金額)
            public int TradeAmount { get; set; }

            // 不可折抵金額
            public int UnRedeem { get; set; }

            public string StoreName { get; set; }

            // 備註
            public string Remark { get; set; }

            // 保留欄位 1
            public string Extra1 { get; set; }

            // 保留欄位 2
            public string Extra2 { get; set; }

            // 保留欄位 3
            public string Extra3 { get; set; }

            /// <summary>
            /// The base method runs first because it clears the dictionary. Calling it after these
            /// Adds would wipe them. Each key is added once, since Dictionary.Add throws on a
            /// duplicate.
            /// </summary>
            protected override void UpdateRequestDictionary()
            {
                base.UpdateRequestDictionary();
                requestDictionary.Add("CardToken", CardToken);
                requestDictionary.Add("TradeAmount", TradeAmount);
                requestDictionary.Add("UnRedeem", UnRedeem);
                requestDictionary.Add("StoreName", StoreName);
                requestDictionary.Add("Remark", Remark);
                requestDictionary.Add("Extra1", Extra1);
                requestDictionary.Add("Extra2", Extra2);
                requestDictionary.Add("Extra3", Extra3);
            }

            public ServiceResult Post()
            {
                return Post(TradeType.Payment);
            }
        }


        /// <summary>
        /// This has the same fields and dictionary keys as PaymentRequest. Only the endpoint and
        /// the timeout differ.
        /// </summary>
        internal class CancelRequest : Request, IRequest
        {
            public CancelRequest(string merchantKey, string merchantId, string storeId)
                : base(merchantKey, merchantId, storeId)
            { }

            // 卡證綁定編號
            public string CardToken { get; set; }

            // 總交易金額(含可折抵金額)
            public int TradeAmount { get; set; }

            // 不可折抵金額
            public int UnRedeem { get; set; }

            public string StoreName { get; set; }

            // 備註
            public string Remark { get; set; }

            // 保留欄位 1
            public string Extra1 { get; set; }

            // 保留欄位 2
            public string Extra2 { get; set; }

            // 保留欄位 3
            public string Extra3 { get; set; }

            protected override void UpdateRequestDictionary()
            {
                base.UpdateRequestDictionary();
                requestDictionary.Add("CardToken", CardToken);
                requestDictionary.Add("TradeAmount", TradeAmount);
                requestDictionary.Add("UnRedeem", UnRedeem);
                requestDictionary.Add("StoreName", StoreName);
                requestDictionary.Add("Remark", Remark);
                requestDictionary.Add("Extra1", Extra1);
                requestDictionary.Add("Extra2", Extra2);
                requestDictionary.Add("Extra3", Extra3);
            }

            public ServiceResult Post()
            {
                return Post(TradeType.Cancel);
            }
        }

        /// <summary>
        /// Carries just the inquiry category on top of the base trade identifiers.
        /// </summary>
        internal class InquiryRequest : Request, IRequest
        {
            public InquiryRequest(string merchantKey, string merchantId, string storeId)
                : base(merchantKey, merchantId, storeId)
            { }

            // 查詢類別
            public string InquiryType { get; set; }

            protected override void UpdateRequestDictionary()
            {
                base.UpdateRequestDictionary();
                requestDictionary.Add("InquiryType", InquiryType);
            }

            public ServiceResult Post()
            {
                return Post(TradeType.Inquiry);
            }
        }

        /// <summary>
        /// Identifies the original trade by TradeNo and sends no card token or UnRedeem.
        /// </summary>
        internal class RefundRequest : Request, IRequest
        {
            public RefundRequest(string merchantKey, string merchantId, string storeId)
                : base(merchantKey, merchantId, storeId)
            { }

            public string TradeNo { get; set; }

            // 總交易金額(含可折抵金額)
            public int TradeAmount { get; set; }

            public string StoreName { get; set; }

            // 備註
            public string Remark { get; set; }

            // 保留欄位 1
            public string Extra1 { get; set; }

            // 保留欄位 2
            public string Extra2 { get; set; }

            // 保留欄位 3
            public string Extra3 { get; set; }

            protected override void UpdateRequestDictionary()
            {
                base.UpdateRequestDictionary();
                requestDictionary.Add("TradeNo", TradeNo);
                requestDictionary.Add("TradeAmount", TradeAmount);
                requestDictionary.Add("StoreName", StoreName);
                requestDictionary.Add("Remark", Remark);
                requestDictionary.Add("Extra1", Extra1);
                requestDictionary.Add("Extra2", Extra2);
                requestDictionary.Add("Extra3", Extra3);
            }

            public ServiceResult Post()
            {
                return Post(TradeType.Refund);
            }
        }

        /// <summary>
        /// Holds the merchant identity, the gateway URL and the shared trade fields. It also builds
        /// the signed JSON body and performs the HTTP POST for all four request kinds.
        /// </summary>
        internal class Request
        {
            /// <summary>
            /// This is captured when the object is constructed, not when it is posted. A request
            /// object reused later still sends its creation time.
            /// </summary>
            public DateTime SendTime { get; set; } = DateTime.Now;

            /// <summary>
            /// Environment variables override the gateway hosts. The built-in hosts are used when a
            /// variable is not set.
            /// </summary>
            protected readonly string prdUrl = Environment.GetEnvironmentVariable("JKOPAY_PRD_URL") ?? "https://pos.jkopay.com";
            protected readonly string uatUrl = Environment.GetEnvironmentVariable("JKOPAY_UAT_URL") ?? "https://uat-pos.jkopay.app";

            /// <summary>
            /// Rebuilt from the properties on every GetRequestJson call, so later property changes
            /// are picked up.
            /// </summary>
            protected readonly Dictionary<string, object> requestDictionary = new Dictionary<string, object>();

            public Request(string merchantKey, string merchantId, string storeId)
            {
                MerchantId = merchantId;
                StoreId = storeId;
                // A null or empty key switches to the UAT host under "/Test" with a fixed key for
                // signing. Any other key selects production, and the key itself becomes a URL path
                // segment.
                if (string.IsNullOrEmpty(merchantKey))
                {
                    MerchantKey = "YOUR_TEST_MERCHANT_KEY";
                    BaseUrl = uatUrl + "/Test";
                }
                else
                {
                    MerchantKey = merchantKey;
                    BaseUrl = prdUrl + "/" + MerchantKey;
                }
            }

            public string MerchantKey { get; }

            public string MerchantId { get; }

            public string StoreId { get; }

            public string GatewayTradeNo { get; set; }

            //    店家主動編訂單
            public string MerchantTradeNo { get; set; }

            // (商場的POS代號)
            public string PosId { get; set; }

            public DateTime PosTradeTime { get; set; }

            protected virtual void UpdateRequestDictionary()
            {
                // Clearing first lets GetRequestJson run more than once without duplicate-key
                // exceptions from Add.
                requestDictionary.Clear();
                requestDictionary.Add("MerchantID", MerchantId);
                requestDictionary.Add("StoreID", StoreId);
                requestDictionary.Add("GatewayTradeNo", GatewayTradeNo);
                requestDictionary.Add("MerchantTradeNo", MerchantTradeNo);
                requestDictionary.Add("PosID", PosId);
                // PosTradeTime is sent with slashes and colons, while SendTime is sent as 14 bare
                // digits.
                requestDictionary.Add("PosTradeTime", PosTradeTime.ToString("yyyy/MM/dd HH:mm:ss"));
                requestDictionary.Add("SendTime", SendTime.ToString("yyyyMMddHHmmss"));
            }


            protected string BaseUrl { get; }

            protected string GetRequestJson()
            {
                //更新DIC
                UpdateRequestDictionary();

                // Keys are sorted case-insensitively before signing. For example, "MerchantID"
                // comes before "MerchantTradeNo" because "I" sorts before "T". Reordering or
                // renaming keys changes the signature.
                var orderedRequestDictionary = requestDictionary.OrderBy(kvp => kvp.Key, StringComparer.CurrentCultureIgnoreCase)
                                                                     .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);


                // The string that gets hashed is the compact JSON with the merchant key appended
                // directly after the closing brace. The key itself is not sent in the body.
                string jsonStr = JsonConvert.SerializeObject(orderedRequestDictionary, Formatting.None) + MerchantKey;

                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(jsonStr);
                    byte[] hashBytes = sha256.ComputeHash(bytes);

                    StringBuilder builder = new StringBuilder();
                    foreach (byte hashByte in hashBytes)
                    {
                        // Each byte becomes two lowercase hex digits, so the 32-byte SHA-256
                        // digest gives a 64-character Sign value.
                        builder.Append(hashByte.ToString("x2"));
                    }

                    // Sign is added after the hash, so it is not part of the signed text and
                    // appears last in the body.
                    orderedRequestDictionary.Add("Sign", builder.ToString());
                }

                // The body is sent indented, while the signature was computed over the compact
                // form of the same keys and values.
                return JsonConvert.SerializeObject(orderedRequestDictionary, Formatting.Indented);
            }

            protected ServiceResult Post(TradeType tradeType)
            {
                string sLogTitle = "Post";
                // A new HttpClient is created for each call and disposed in finally. Cancel gets 5
                // seconds, and every other type, Refund included, falls to the 15-second default.
                var httpClient = new HttpClient();
                switch (tradeType)
                {
                    case TradeType.Cancel:
                        httpClient.Timeout = TimeSpan.FromSeconds(5);
                        break;
                    case TradeType.Payment:
                    case TradeType.Inquiry:
                    default:
                        httpClient.Timeout = TimeSpan.FromSeconds(15);
                        break;
                }

                // This sets TLS 1.2 on ServicePointManager for the whole process, not just for
                // this client.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                string json = GetRequestJson();
                var stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                // The enum name becomes the last path segment, for example BaseUrl + "/Inquiry".
                string url = string.Format("{0}/{1}", BaseUrl, tradeType);

                // In production the merchant key is part of BaseUrl, so it is masked before the
                // URL is logged.
                string logUrl = string.IsNullOrEmpty(MerchantKey) ? url : url.Replace(MerchantKey, "***");
                Log.Debug("[" + sLogTitle + "] Request URL:" + logUrl + ",\n Json:\n" + json);
                
                try
                {
                    var httpResponseMessage = httpClient.PostAsync(url, stringContent).GetAwaiter().GetResult();
                    if (!httpResponseMessage.IsSuccessStatusCode)
                    {
                        Log.Error(string.Format("[{0}] HTTP ERROR:{1} {2}", sLogTitle, ((int)httpResponseMessage.StatusCode).ToString("D"), httpResponseMessage.StatusCode));
                        // The HTTP status is turned into a code by prefixing "1". For example, 404
                        // Not Found becomes "1404", with the status name as the message.
                        return ServiceResult.Fail(tradeType, "1" + ((int)httpResponseMessage.StatusCode).ToString("D"), httpResponseMessage.StatusCode.ToString(), json);
                    }

                    httpResponseMessage.EnsureSuccessStatusCode();  // 抛出异常如果请求不成功
                    string jsonResult = httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // Succeed reads the gateway's own status from the body. A 2xx reply can still
                    // produce Success false, which is logged as an error.
                    var serviceResult = ServiceResult.Succeed(tradeType, jsonResult, json);
                    if (serviceResult.Success)
                    {
                        Log.Debug("[" + sLogTitle + "] Response Json:" + jsonResult);
                    }
                    else
                    {
                        Log.Error("[" + sLogTitle + "] Trans Error:" + jsonResult);
                    }
                    return serviceResult;
                }
                catch (HttpRequestException httpException)
                {
                    Log.Error(httpException, "[" + sLogTitle + "] HttpRequestException:" + httpException.Message);
                    return ServiceResult.Fail(tradeType, "9001", httpException.Message, json);
                }
                catch (TimeoutException timeoutException)
                {
                    Log.Error(timeoutException, "[" + sLogTitle + "] TimeoutException:" + timeoutException.Message);
                    return ServiceResult.Fail(tradeType, "9002", timeoutException.Message, json);
                }
                catch (TaskCanceledException taskCanceledException)
                {
                    Log.Error(taskCanceledException, "[" + sLogTitle + "] TaskCanceledException:" + taskCanceledException.Message);
                    // An HttpClient timeout surfaces as TaskCanceledException, so an expired 5- or
                    // 15-second limit usually ends here with 9003. The catches are ordered from
                    // specific to general, and 9999 covers the rest.
                    return ServiceResult.Fail(tradeType, "9003", taskCanceledException.Message, json);
                }
                catch (Exception exception)
                {
                    Log.Error(exception, "[" + sLogTitle + "] Exception:" + exception.Message);
                    return ServiceResult.Fail(tradeType, "9999", exception.Message, json);
                }
                finally
                {
                    stringContent.Dispose();
                    httpClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Carries the outcome of one call, both request and reply JSON, and the trade type. It is
        /// the only thing ToIni renders back to the COM caller.
        /// </summary>
        internal class ServiceResult
        {
            public ServiceResult(TradeType tradeType)
            {
                this.TradeType = tradeType;
            }

            public string Code { get; set; } = string.Empty;

            public string Message { get; set; } = string.Empty;

            public string RequestString { get; set; } = string.Empty;

            public string ResponseString { get; set; } = string.Empty;

            public TradeType TradeType { get; set; }

            public string MerchantTradeNo { get; set; }

            /// <summary>
            /// Only the exact code "0000" counts as success. That is what Succeed produces when the
            /// gateway returns StatusCode "000".
            /// </summary>
            public bool Success => Code == "0000";

            /// <summary>
            /// Parse failures are swallowed separately for request and response. A non-JSON reply
            /// leaves Code empty, and therefore Success false, while still keeping the raw text.
            /// </summary>
            public static ServiceResult Succeed(TradeType tradeType, string responseString, string requestString)
            {
                var serviceResult = new ServiceResult(tradeType)
                {
                    RequestString = requestString,
                    ResponseString = responseString
                };
                try
                {
                    JObject requestObject = JObject.Parse(requestString);
                    // Here a missing MerchantTradeNo becomes an empty string, whereas Fail leaves
                    // it null.
                    serviceResult.MerchantTradeNo = requestObject["MerchantTradeNo"]?.ToString() ?? string.Empty;
                }
                catch (Exception) { }
                try
                {
                    JObject responseObject = JObject.Parse(responseString);
                    serviceResult.Code = responseObject["StatusCode"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(serviceResult.Code))
                    {
                        // The "0" prefix separates gateway codes from the locally generated "1xxx"
                        // and "9xxx" codes. For example, StatusCode "000" becomes "0000". An
                        // absent StatusCode stays empty.
                        serviceResult.Code = "0" + serviceResult.Code;
                    }
                    serviceResult.Message = responseObject["StatusDesc"]?.ToString() ?? string.Empty;
                }
                catch (Exception) { }

                return serviceResult;
            }

            /// <summary>
            /// Used for date errors, non-2xx HTTP replies and exceptions. ResponseString stays
            /// empty, so ToIni writes no [Response] section.
            /// </summary>
            public static ServiceResult Fail(TradeType tradeType, string code, string message, string requestString)
            {
                var serviceResult = new ServiceResult(tradeType)
                {
                    Code = code,
                    Message = message,
                    RequestString = requestString
                };
                try
                {
                    // MerchantTradeNo is read from the request JSON; with no request (a date
                    // error) the field stays null and the output line has nothing after the
                    // equals sign.
                    serviceResult.MerchantTradeNo = JObject.Parse(requestString)["MerchantTradeNo"]?.ToString();
                }
                catch (Exception) { }


                return serviceResult;
            }

            /// <summary>
            /// Writes a [ServiceResult] section, then optional [Request] and [Response] sections,
            /// each listing top-level JSON properties as key=value lines.
            /// </summary>
            public string ToIni()
            {
                StringBuilder output = new StringBuilder();

                output.AppendLine("[ServiceResult]");
                
                // Success is written through bool formatting, giving "True" or "False".
                output.AppendLine($"Success={Success}");
                output.AppendLine($"TradeType={TradeType}");
                output.AppendLine("MerchantTradeNo=" + MerchantTradeNo);
                output.AppendLine("Code=" + Code);
                output.AppendLine("Message=" + Message);

                // 处理 RequestString
                if (!string.IsNullOrEmpty(RequestString))
                {
                    try
                    {
                        StringBuilder requestStringBuilder = new StringBuilder();
                        requestStringBuilder.AppendLine("[Request]");
                        JObject requestObject = JObject.Parse(RequestString);
                        foreach (var kvp in requestObject)
                        {
                            // A string value is written unquoted, while a nested object or array
                            // is written as its JSON text, which can span several lines.
                            requestStringBuilder.AppendLine($"{kvp.Key}={kvp.Value}");
                        }
                        // Each section is built in its own builder and appended only after parsing
                        // succeeds. Invalid JSON drops the whole section instead of leaving a bare
                        // header.
                        output.Append(requestStringBuilder);
                    }
                    catch (Exception)
                    {
                        // 处理解析 RequestString 时可能发生的异常
                    }
                }

                // 处理 ResponseString
                if (!string.IsNullOrEmpty(ResponseString))
                {
                    try
                    {
                        StringBuilder responseStringBuilder = new StringBuilder();
                        responseStringBuilder.AppendLine("[Response]");
                        JObject responseObject = JObject.Parse(ResponseString);
                        foreach (var kvp in responseObject)
                        {
                            responseStringBuilder.AppendLine($"{kvp.Key}={kvp.Value}");
                        }
                        output.Append(responseStringBuilder);
                    }
                    catch (Exception)
                    {
                        // 处理解析 ResponseString 时可能发生的异常
                    }
                }

                return output.ToString();
            }
        }
    }
}
