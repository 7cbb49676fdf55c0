/*
 * Extension methods that build HTTP requests with an optional bearer token, send them through a
 * caller-supplied HttpClient, and turn the responses into typed objects or BsonDocuments. The
 * typed GET and DELETE helpers share RequestExtendedJsonObjectAsync. The POST helpers first turn
 * their payload into JSON through SerializeBsonOrJsonToJson. GetExtendedAsync and
 * PostExtendedAsync return the raw response unread. Deserialization failures are rethrown with the
 * expected type and the raw text in the message.
 */
using Microsoft.AspNetCore.Hosting;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;


namespace Melmedex.DCG.HttpFactory
{
    public static class DcgHttpExtensions
    {
        /// <summary>
        /// Builds "?" followed by key=value&amp; for each entry in enumeration order, escaping only
        /// the values; keys are copied as they are. Example: {"q":"a b","n":"1"} gives
        /// "?q=a%20b&amp;n=1&amp;", and an empty dictionary gives "?". A null value makes
        /// Uri.EscapeDataString throw ArgumentNullException.
        /// </summary>
        public static string CreateQueryString(Dictionary<string, string> querys)
        {
            var queryString = "?";
            foreach (var field in querys)
            {
                queryString = queryString + field.Key + "=" + Uri.EscapeDataString(field.Value) + "&";
            }

            return queryString;
        }

        /// <summary>
        /// Wraps any deserialization failure in a new Exception whose message holds the target type
        /// name and the full input text, keeping the original as InnerException.
        /// </summary>
        public static T DeserializeJsonWithExceptionInfo<T>(string data)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(data);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Unable to deserialize data - expected type: {0} \n {1}", typeof(T), data), ex);
            }
        }


        /// <summary>
        /// Shared path for the typed GET and DELETE helpers. The body is read and deserialized
        /// whatever the status code, so an error payload is parsed as T: it either fills whatever
        /// members match or throws from DeserializeJsonWithExceptionInfo.
        /// </summary>
        public static async Task<T> RequestExtendedJsonObjectAsync<T>(this HttpClient httpClient, HttpMethod methodType, string uri, string token, bool verboseErrors = false)
        {
            var requestMessage = new HttpRequestMessage(methodType, uri);

            // A null, empty or whitespace token sends the request without an Authorization header.
            if (!string.IsNullOrWhiteSpace(token))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var httpResponseMessage = await httpClient.SendAsync(requestMessage);

            // With verboseErrors, the failing URI and the response body go to standard error, but
            // execution still continues to deserialization below.
            if (verboseErrors && httpResponseMessage.IsSuccessStatusCode == false)
            {
                Console.Error.WriteLine("GET failed to " + uri);
                var responseError = await httpResponseMessage.Content.ReadAsStringAsync();
                Console.Error.WriteLine(responseError);
            }

            string responseString = await httpResponseMessage.Content.ReadAsStringAsync();

            return DeserializeJsonWithExceptionInfo<T>(responseString);
        }

        public static async Task<T> GetExtendedJsonObjectAsync<T>(this HttpClient httpClient,string uri,string token, bool verboseErrors = false){

            return await RequestExtendedJsonObjectAsync<T>(httpClient, HttpMethod.Get, uri,token,verboseErrors);
        }

        public static async Task<T> DeleteExtendedJsonObjectAsync<T>(this HttpClient httpClient,string uri,string token, bool verboseErrors = false){

            return await RequestExtendedJsonObjectAsync<T>(httpClient,HttpMethod.Delete,uri,token,verboseErrors);
        }


        /// <summary>
        /// Unlike the shared GET/DELETE path, a failing status with verboseErrors logs and returns
        /// default(T). Without verboseErrors, the error body is still deserialized as T.
        /// </summary>
        public static async Task<T> PostExtendedJsonObjectAsync<T,U>(this HttpClient httpClient,string uri,string token,U objectToPass, bool verboseErrors = false)
        {
            var data = SerializeBsonOrJsonToJson<U>(objectToPass);

            HttpContent httpContent = new StringContent(data, Encoding.UTF8, "application/json");

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri) { Content = httpContent };

            if (!string.IsNullOrWhiteSpace(token))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var httpResponseMessage = await httpClient.SendAsync(requestMessage);
            if (verboseErrors && httpResponseMessage.IsSuccessStatusCode == false)
            {
                Console.Error.WriteLine("POST failed to " + uri);
                var responseError = await httpResponseMessage.Content.ReadAsStringAsync();
                Console.Error.WriteLine(responseError);
                return default(T);
            }

            var stringReturned = await httpResponseMessage.Content.ReadAsStringAsync();
            try
            {
                return JsonConvert.DeserializeObject<T>(stringReturned);
            }
            catch (Exception ex){


                // On failure the body is reparsed untyped to record the runtime type name of the
                // result. A JsonException here leaves returnedType null.
                string returnedType = null;
                try { returnedType = JsonConvert.DeserializeObject(stringReturned).GetType().ToString(); } catch (JsonException) { }


                // A JSON object carrying both an "error" key and a non-null "fullerror" string is
                // treated as a server error report. Its fullerror text is thrown together with the
                // serialized payload, the request description and the request body as it was sent.
                if(returnedType == "Newtonsoft.Json.Linq.JObject"){

                    JObject obj = JsonConvert.DeserializeObject<JObject>(stringReturned);

                    if( obj !=null ){
                        if( obj.ContainsKey("fullerror") && obj.ContainsKey("error")){
                            string fullError = obj.Value<string>("fullerror");
                            if(fullError !=null){
                                var sent = requestMessage.Content.ReadAsStringAsync().Result;
                                throw new Exception( fullError +"\n\ndata:\n\n" +data+"\n\nhttpRequestMessage\n\n"+ requestMessage.ToString()+"\n\ncontentOfRequest:\n\n"+sent+"\n\n");
                            }


                        }
                    }


                }

                // Any other shape, including a JObject without those keys, ends up here. The
                // message carries the URI, the payload and the returned text, and the original
                // deserialization error is kept as InnerException.
                throw new Exception( "failed to deserialize object to "+typeof(T).ToString()+
                    "\n\n\n\nuri:\n\n"+uri+
                    "\n\ndata:\n\n" +data+
                    "\n\nreturnedType:\n\n"+ returnedType+
                    "\n\nreturnedString:\n\n"+stringReturned
                     , ex);
            }

        }

        /// <summary>
        /// Uses the same serialization as the typed POST but returns the raw response without
        /// checking its status or reading its body.
        /// </summary>
        public static async Task<HttpResponseMessage> PostExtendedJsonObjectAsync<T>(this HttpClient httpClient, string uri, string token, T objectToPass)
        {
            HttpContent httpContent = new StringContent(SerializeBsonOrJsonToJson<T>(objectToPass), Encoding.UTF8, "application/json");

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri) { Content = httpContent };

            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            if (!string.IsNullOrWhiteSpace(token))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            return await httpClient.SendAsync(requestMessage);
        }

        /// <summary>
        /// Parses the response text with the MongoDB serializer, which reads JSON into a
        /// BsonDocument. The status code is not checked, so an error body that is valid JSON comes
        /// back as a document, and non-JSON text throws.
        /// </summary>
        public static async Task<BsonDocument> PostExtendedBsonObjectAsync<U>(this HttpClient httpClient, string uri, string token, U objectToPass)
        {
            HttpContent httpContent = new StringContent(SerializeBsonOrJsonToJson<U>(objectToPass), Encoding.UTF8, "application/json");

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri) { Content = httpContent };

            if (!string.IsNullOrWhiteSpace(token))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            var response = await httpClient.SendAsync(requestMessage);
            return BsonSerializer.Deserialize<BsonDocument>(await response.Content.ReadAsStringAsync());

        }

        /// <summary>
        /// Chooses serialization by the static type argument, not the runtime type. Only when U is
        /// exactly BsonDocument does the value go through the BSON driver's ToJson. Everything
        /// else, including a BsonDocument passed as object, goes to Json.NET.
        /// </summary>
        static private string SerializeBsonOrJsonToJson<U>(U objectToPass)
        {
            string data = null;
            if (typeof(U) == typeof(BsonDocument))
            {
                data = (objectToPass as BsonDocument).ToJson<BsonDocument>();
                data = JsonConvert.SerializeObject(data);
            }
            else
            {
                data = JsonConvert.SerializeObject(objectToPass);
            }

            return data;
        }
        /// <summary>
        /// Sets the bearer header first and then calls preAction, so the callback can add headers
        /// or replace the Authorization value before the request is sent.
        /// </summary>
        public static async Task<HttpResponseMessage> GetExtendedAsync(this HttpClient httpClient, string uri, string token,Action<HttpRequestMessage> preAction)
        {

            var requestMessage = new HttpRequestMessage(HttpMethod.Get, uri);

            if (!string.IsNullOrWhiteSpace(token))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            if (preAction != null)
            {
                preAction.Invoke(requestMessage);
            }

            return await httpClient.SendAsync(requestMessage);
        }


        /// <summary>
        /// Follows the same order as GetExtendedAsync, with caller-built content attached to the
        /// request and sent as given.
        /// </summary>
        public static async Task<HttpResponseMessage> PostExtendedAsync(this HttpClient httpClient, string uri, string token,HttpContent content,Action<HttpRequestMessage> preAction)
        {

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content};

            if (!string.IsNullOrWhiteSpace(token))
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            if(preAction !=null){
                preAction.Invoke(requestMessage);
            }

            return await httpClient.SendAsync(requestMessage);
        }

    }
}
