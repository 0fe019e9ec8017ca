/*
 * Builds an XML request body from a function name and an ordered list of name/value parameters,
 * POSTs it over HTTP, and turns a named element of the reply into a T. Execute and StorageExecute
 * differ only in the service path appended to the access point; each writes the body into a memory
 * stream, reads it back as a string and passes it to HttpPost with the tag FuncName + "Result".
 * HttpPost attaches headers from AddHeader and, when NamespaceAPIBase.AppProxyToken is set, a
 * bearer token, then GetObjectFromResponse scans the reply for the tag and deserializes it with
 * DataContractSerializer. Parameters and headers must be added before Execute or StorageExecute is
 * called to be sent. Connect, name-resolution and send failures are rethrown, while other
 * WebExceptions produce the exception message in place of an object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Net;
using System.Runtime.Serialization;
using PelleNex;
using user;

namespace PelleNex
{
    /// <summary>
    /// T is the type the result element is deserialized into, so it must be readable by
    /// DataContractSerializer under the result tag and defaultns.
    /// </summary>
    public class PostRequest<T>
    {
        private string mAccessPoint;
        private string mWebFunc;
        private string mFunc;
        /// <summary>
        /// Kept in insertion order, and duplicates are allowed: each entry becomes its own child
        /// element of the request.
        /// </summary>
        private List<NamedValue> mParas = new List<NamedValue>();
        private List<NamedValue> mHeaders = new List<NamedValue>();
        /// <summary>
        /// Used both for the request's root element and as the namespace the serializer expects on
        /// the result element.
        /// </summary>
        public const string defaultns = "http://tempuri.org/";

        public PostRequest(string AccessPoint, string WebFuncName, string FuncName)
        {
            mAccessPoint = AccessPoint;
            mWebFunc = WebFuncName;
            mFunc = FuncName;
        }

        public void AddPara(string Name, string Value)
        {
            NamedValue val = new NamedValue();
            val.Name = Name;
            val.Value = Value;
            mParas.Add(val);
        }

        public void AddHeader(string Name, string Value)
        {
            NamedValue val = new NamedValue();
            val.Name = Name;
            val.Value = Value;
            mHeaders.Add(val);
        }

        public T Execute()
        {
            // With access point "A" and web function "F" the request goes to
            // "A/namespace/n.svc/F".
            string uri = mAccessPoint + "/namespace/n.svc/" + mWebFunc;

            string respTag = mFunc;
            T RetObj = default(T);
            //构建内存流
            using (MemoryStream stream = new MemoryStream())
            {
                //构建请求体
                using (XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    writer.WriteStartDocument();
                    // With FuncName "Login" and one parameter (user, u1) the body becomes <Login
                    // xmlns=defaultns><user>u1</user></Login>, and the writer escapes parameter
                    // values.
                    writer.WriteStartElement(mFunc, defaultns);
                    foreach (NamedValue nv in mParas)
                    {
                        writer.WriteElementString(nv.Name, nv.Value);
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    // Flushing moves the buffered XML into the memory stream; without it the
                    // rewind and read below could see an incomplete body.
                    writer.Flush();

                    //发送请求体
                    stream.Seek(0, SeekOrigin.Begin);
                    // The UTF-8 bytes are decoded back to a string here, and HttpPost encodes them
                    // as UTF-8 again for sending.
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string postBody = reader.ReadToEnd();
                        // The reply is searched for "<FuncName>Result", for example "LoginResult".
                        object respObj = HttpPost(uri, postBody, typeof(T), respTag + "Result");
                        RetObj = (T)respObj;
                    }
                    writer.Close();
                }
            }
            return RetObj;
        }

        /// <summary>
        /// Same body building and result handling as Execute; only the service path differs.
        /// </summary>
        public T StorageExecute()
        {
            string uri = mAccessPoint + "/storage/u.svc/" + mWebFunc;
            
            string respTag = mFunc;
            T RetObj = default(T);
            //构建内存流
            using (MemoryStream stream = new MemoryStream())
            {
                //构建请求体
                using (XmlTextWriter writer = new XmlTextWriter(stream, new UTF8Encoding()))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(mFunc, defaultns);
                    foreach (NamedValue nv in mParas)
                    {
                        writer.WriteElementString(nv.Name, nv.Value);
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                    writer.Flush();

                    //发送请求体
                    stream.Seek(0, SeekOrigin.Begin);
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        string postBody = reader.ReadToEnd();
                        object respObj = HttpPost(uri, postBody, typeof(T), respTag + "Result");
                        RetObj = (T)respObj;
                    }
                    writer.Close();
                }
            }
            return RetObj;
        }

        /// <summary>
        /// timeOut of -1 keeps the WebRequest default timeout; any other value is set as Timeout in
        /// milliseconds.
        /// </summary>
        public Object HttpPost(string uri, string body, Type ObjectType, string ObjectTag, int timeOut =-1)
        {
            GTrace.TraceI("[HttpPost]" + uri);

            WebRequest webRequest = WebRequest.Create(uri);
            if (timeOut != -1)
                webRequest.Timeout = timeOut;

            webRequest.ContentType = "application/xml; charset=utf-8";
            webRequest.Method = "POST";
            if(mHeaders!=null)
            {
                foreach(NamedValue nv in mHeaders)
                    webRequest.Headers[nv.Name] = nv.Value;
            }
            if (!String.IsNullOrEmpty(NamespaceAPIBase.AppProxyToken))
            {
                GTrace.TraceI(string.Format("[HttpPost]{0},has token", uri));
                // The token is URL-encoded before it is placed after "Bearer ".
                webRequest.Headers["Authorization"] = string.Format("Bearer {0}", System.Web.HttpUtility.UrlEncode(NamespaceAPIBase.AppProxyToken));
            }
           
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);

            Stream stream = null;
            try
            {
                // The length comes from the encoded byte count, not the string length, because
                // non-ASCII characters take several UTF-8 bytes.
                webRequest.ContentLength = bytes.Length;
                stream = webRequest.GetRequestStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();

            }
            catch (WebException e)
            {
                GTrace.TraceException("[Post]" + uri, e);
                // Failures of reaching or sending to the server propagate to the caller; any other
                // WebException yields its message string as the result.
                if (e.Status == WebExceptionStatus.ConnectFailure || e.Status == WebExceptionStatus.NameResolutionFailure || e.Status == WebExceptionStatus.SendFailure)
                    throw e;
                else 
                    return e.Message;
            }
            finally
            {
                // The request stream is closed before GetResponse, so the whole body has been
                // written when the response is requested.
                if (stream != null)
                {
                    stream.Close();
                }
            }
            GTrace.TraceI("[HttpPost]" + uri + ", before get response");
            return GetObjectFromResponse(ObjectType, ObjectTag, webRequest);
        }

        //从webrequest的response的返回值中，反系列化出对象
        private static Object GetObjectFromResponse(Type ObjectType, string ObjectTag, WebRequest webRequest)
        {
            WebResponse webResponse = null;
            try
            {
                using (webResponse = webRequest.GetResponse())
                {   //计算逻辑服务器有无回应
                    if (webResponse == null)
                    {
                        GTrace.TraceI("[Getresponse]" + ObjectTag + ", bad response");
                        return null;
                    }
                    Stream responseStream = webResponse.GetResponseStream();
                    if (responseStream == null)
                    {
                        GTrace.TraceI("[Getresponse]" + ObjectTag + ", bad response stream");
                        return null;
                    }

                    using (XmlTextReader reader = new XmlTextReader(responseStream))
                    {
                        // With no resolver, no external resources are loaded while the reply is
                        // parsed.
                        reader.XmlResolver = null;
                        //查找到返回结果
                        bool isFound = false;
                        while (reader.Read())
                        {
                            // Reading stops on the first start element whose name equals the tag,
                            // leaving the reader positioned there for ReadObject; if the tag never
                            // appears the method returns null.
                            if (reader.IsStartElement(ObjectTag))
                            {
                                isFound = true;
                                break;
                            }
                        }
                        if (!isFound)
                        {
                            return null;
                        }
                        //反系列化返回的对象
                        DataContractSerializer serializer = new DataContractSerializer(ObjectType, ObjectTag, defaultns);
                        return serializer.ReadObject(reader);
                    }
                }
            }
            catch (WebException e)
            {
                // Same split as in HttpPost: unreachable-server errors are rethrown, others fall
                // through to return the message.
                if (e.Status == WebExceptionStatus.ConnectFailure || e.Status == WebExceptionStatus.NameResolutionFailure || e.Status == WebExceptionStatus.SendFailure)
                {
                    GTrace.TraceException("[HttpPost][ex]before get response", e);
                    throw e;
                    
                }

                try
                {
                  
                    // The error body is only traced, and any failure while reading it, including a
                    // missing response, is ignored.
                    using (Stream errorResponseStream = e.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(errorResponseStream))
                        {
                            string exceptionMsg = reader.ReadToEnd();
                            System.Diagnostics.Trace.WriteLine("[cshell][ex]" + exceptionMsg);
                        }
                        errorResponseStream.Close();
                    }
                }
                catch (Exception) { }
                // The exception message goes back to the caller as the result object.
                return e.Message;
            }
        }
    }
}
