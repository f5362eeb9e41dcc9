/*
 * Wraps a remote match service's HTTP endpoints as static calls that return parsed JSON. Each
 * public method puts the Token and its own fields into an ExpandoObject, passes it to
 * PostAsJsonAsync, and turns any thrown exception into a null result. BeginSynctoGF and
 * EndSynctoGF return only the text of the reply's Data field, while the other methods return the
 * whole parsed reply.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace ElvoNo.CLM3D
{
    public static class GFDirect
    {
        public static object MatchTags(string Token, string KitIdentifier, List<string> MatchKeys = null)
        {
            try
            {
                dynamic body = new System.Dynamic.ExpandoObject();
                body.Token = Token;
                body.KitIdentifier = KitIdentifier;
                // The key list is sent as a JSON string inside the body, so it is encoded twice; a
                // null or empty list leaves the field out entirely.
                if (MatchKeys != null && MatchKeys.Count > 0)
                {
                    body.MatchKitIdentifierList = JsonConvert.SerializeObject(MatchKeys);
                }

                return PostAsJsonAsync("https://matchservice.example/Kit/TagInfo", body);
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static object MyTags(string Token)
        {
            try
            {
                dynamic body = new System.Dynamic.ExpandoObject();
                body.Token = Token;

                return PostAsJsonAsync("https://matchservice.example/UserTag/Mine", body);
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static string BeginSynctoGF(string Token, string UploadType, string guid)
        {
            try
            {
                dynamic body = new System.Dynamic.ExpandoObject();
                body.Token = Token;
                body.UploadType = UploadType;
                body.KitIdentifier = guid;

                var data = PostAsJsonAsync("https://matchservice.example/UserUpload/Begin", body);

                // A reply without Data, or an empty reply that parses to null, makes this ToString
                // call throw, and the catch then returns null.
                return data.Data.ToString();
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static string EndSynctoGF(string Token, string UserUploadID)
        {
            try
            {
                dynamic body = new System.Dynamic.ExpandoObject();
                body.Token = Token;
                body.UserUploadID = UserUploadID;

                var data = PostAsJsonAsync("https://matchservice.example/UserUpload/End", body);

                return data.Data.ToString();
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static object SyncToGF(string Token, string UserUploadID, List<dynamic> Matches = null)
        {
            try
            {
                dynamic body = new System.Dynamic.ExpandoObject();
                body.Token = Token;
                body.UserUploadID = UserUploadID;
                body.Source = "Sample Uploader";
                if (Matches != null && Matches.Count > 0)
                {
                    // As in MatchTags, the matches are sent as a JSON string inside the body and
                    // are left out when null or empty.
                    body.JSON = JsonConvert.SerializeObject(Matches);
                }
                

                return PostAsJsonAsync("https://matchservice.example/UserUpload/Insert", body);
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Despite the name, this blocks the calling thread until the reply has been read, then
        /// returns the reply parsed as dynamic JSON.
        /// </summary>
        static object PostAsJsonAsync(string url, object data)
        {
            var client = new HttpClient();
            var request = new StringContent(JsonConvert.SerializeObject(data));
            request.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

            // Whatever status the server returns, its body is parsed the same way; a failed
            // request throws from Wait as an AggregateException, which the public caller catches.
            var response = client.PostAsync(ServiceAddress.Resolve(url), request);

            response.Wait();

            var contract = response.Result.Content.ReadAsStringAsync().Result;

            // A body that is not valid JSON throws here, so the public caller returns null.
            return JsonConvert.DeserializeObject<dynamic>(contract);
        }
    }
}
