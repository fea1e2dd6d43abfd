/*
 * Reads an image file, Base64-encodes it, gets a token from an identity endpoint with password
 * credentials, posts the image to an OCR endpoint with that token, and saves the response body to
 * a file. Main builds the token request body, calls m_PostSubmit for the token, then passes it to
 * getResult. Both requests first set the same process-wide ServicePointManager settings, so later
 * connections in the process also use them.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;
using System.Drawing;

namespace ConsoleApplication3
{
    class Program
    {
        /// <summary>
        /// Accepts a server certificate only when .NET reports no SSL policy errors for it.
        /// </summary>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        { return errors == SslPolicyErrors.None; }

        /// <summary>
        /// Sends the JSON body as a POST and returns only the X-Subject-Token response header. The
        /// response body is not read.
        /// </summary>
        public static string m_PostSubmit(string url, string json)
        {
            String ret = "";
            HttpWebRequest webReq = null;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = true;
            ServicePointManager.DefaultConnectionLimit = 100;
            ServicePointManager.Expect100Continue = false;
            GC.Collect();  //垃圾回收


            webReq = WebRequest.Create(url) as HttpWebRequest;
            webReq.Credentials = CredentialCache.DefaultCredentials;
            webReq.ProtocolVersion = HttpVersion.Version10;
            webReq.KeepAlive = false;
            webReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
            webReq.ContentType = "application/json";
            webReq.Method = "POST";
            webReq.Proxy = null;
            // This overrides the limit of 100 set above, so later connections use 50.
            ServicePointManager.DefaultConnectionLimit = 50;
            // ContentLength must be the UTF-8 byte count, not the character count: "é" is one char
            // but two bytes.
            byte[] byteArray = Encoding.UTF8.GetBytes(json); //转化
            int length = byteArray.Length;
            webReq.ContentLength = length;

            Stream newStream = webReq.GetRequestStream();
            newStream.Write(byteArray, 0, length);//写入参数
            newStream.Close();
            HttpWebResponse response = (HttpWebResponse)webReq.GetResponse();
            // The header indexer gives null if the header is missing, and that null is passed on
            // as the token.
            ret = response.Headers["X-Subject-Token"];
            response.Close();
            return ret;
        }

        //图片转为base64编码的字符串  
        public static string ImgToBase64String(Image bmp)
        {
            string strbaser64 = string.Empty;
            byte[] arr = convertByte(bmp);
            strbaser64 = Convert.ToBase64String(arr);
            return strbaser64;
        }
        
        public static byte[] convertByte(Image img)
        {
            MemoryStream ms = new MemoryStream();
            // Saving with RawFormat keeps the image's original encoding, such as JPEG or PNG,
            // instead of re-encoding to another format.
            img.Save(ms, img.RawFormat);
            byte[] arr = ms.ToArray();
            ms.Close();
            return arr;
        } 
        
        /// <summary>
        /// Posts the Base64 image with the token in X-Auth-Token and returns the whole response
        /// body as UTF-8 text.
        /// </summary>
        public static string getResult(String host, String token, string strbaser64)
        {
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = true;
            ServicePointManager.DefaultConnectionLimit = 100;
            ServicePointManager.Expect100Continue = false;

            HttpWebRequest request = WebRequest.Create(host) as HttpWebRequest;
            request.Credentials = CredentialCache.DefaultCredentials;
            request.ProtocolVersion = HttpVersion.Version10;
            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
            request.KeepAlive = false;
            request.Proxy = null;
            request.Method = "post";
            request.Headers["X-Auth-Token"] = token;
            request.ContentType = "application/json";
            // The Base64 string is put in without escaping, because its characters (A-Z, a-z, 0-9,
            // +, /, =) need none in JSON.
            String param="{\"image\":\"" + strbaser64 + "\",\"url\":\"\"}";

            byte[] bts = System.Text.Encoding.UTF8.GetBytes(param);
            int len = bts.Length;
            request.ContentLength = len;
            Stream reqStream = request.GetRequestStream();
            reqStream.Write(bts, 0, len);
            reqStream.Close();
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.GetEncoding("utf-8"));
            string content = sr.ReadToEnd();
            sr.Close();
            response.Close();

            return content;

        }

        //把字符串写成JSON字符串的内容（转义反斜杠和引号）
        public static string JsonEscape(string text)
        {
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added before each quote would be doubled too. Example: a"b\ becomes a\"b\\.
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// FileMode.Create replaces any existing file at path.
        /// </summary>
        public static void Write(string path,string Result)
        {
            //创建一个文件流
            FileStream fs = new FileStream(path, FileMode.Create);

            //用文件流创建StreamWriter 对象
            StreamWriter sw = new StreamWriter(fs);

            sw.Write(Result);

            //清空流中所有内容，发到对应文件中
            sw.Flush();

            //关闭StreamWriter
            sw.Close();
            //关闭文件流
            fs.Close();
        }
        
        /// <summary>
        /// Arguments in order are user name, password, project id, image path and output path. With
        /// fewer than five, indexing throws IndexOutOfRangeException. args[4] is read only after
        /// both requests finish.
        /// </summary>
        static void Main(string[] args)
        {
            //图片路径
            string path = args[3];
            //华为账户名称（username）
            string user = args[0];
            //华为账户密码
            string password = args[1];
            //华云资源池（project ID）
            string cnnorthid = args[2];
            const String head_user = "{\"auth\":{\"identity\":{\"methods\":[\"password\"],\"password\":{\"user\":{\"name\":\"" ;
            const String head_password = "\",\"password\":\"";
            const String head_domain = "\",\"domain\":{\"name\":\"";
            const String head_project = "\"}}}},\"scope\":{\"project\":{\"id\":\"";
            // The user name is sent as both the user name and the domain name.
            string requestBody = head_user + JsonEscape(user) + head_password + JsonEscape(password) + head_domain + JsonEscape(user) + head_project + JsonEscape(cnnorthid) + "\"}}}}";
            //将本地图片转为base64编码
            Image image = Image.FromFile(path);
            string strbaser64 = ImgToBase64String(image);
            // Disposing here releases the image and its file once the bytes are encoded.
            image.Dispose();
            //得到Token 
            string token = m_PostSubmit(Environment.GetEnvironmentVariable("IAM_ENDPOINT") ?? "https://iam.cn-north-1.myhuaweicloud.com/v3/auth/tokens", requestBody);
            const String host = "https://ocr.cn-north-1.myhuaweicloud.com/v1.0/ocr/vat-invoice";//北京一资源池
            string result = getResult(Environment.GetEnvironmentVariable("OCR_ENDPOINT") ?? host, token, strbaser64);
            //将发票字符串保存为.json文件
            string pathRslt = args[4];
            // The raw response text is written as is, whether or not it is valid invoice JSON.
            Write(pathRslt, result);

        }
    }
}
