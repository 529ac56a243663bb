namespace Melvator.DrasaVio.OktaApi
{
    /*
     * Available REST API calls can be found at http://developer.okta.com/docs/api.html 
     */
    public class OktaApi
    {
        /// <summary>
        /// An implementation of Okta's API.  This class focuses on MFA specific commands,
        /// but can be easily expanded to cover all API calls.
        /// </summary>
        /// <param name="url">Url to the okta domain.  Must be https.</param>
        /// <param name="apiKey">String generated on Okta to enable API communication.  Found in Admin | Security | API</param>
        /// <param name="timeoutSeconds">Time (in seconds) to wait for a response from the Okta server before error.</param>
        public OktaApi(string url, string apiKey, int timeoutSeconds)
        {
            _baseUrl = url;
            _apiKey = apiKey;
            // Seconds are turned into milliseconds because SetupRequest hands this value to
            // RestSharp's Timeout and ReadWriteTimeout, e.g. 30 becomes 30000.
            _timeoutMS = timeoutSeconds * 1000;
        }

        /// <summary>
        /// Default authenticator for generating the header of a given request.
        /// </summary>
        public class OktaApiAuthenticator : RestSharp.Authenticators.IAuthenticator
        {
            private string _apiKey;

            public OktaApiAuthenticator(string apiKey)
            {
                _apiKey = apiKey;
            }

            public void Authenticate(RestSharp.IRestClient client, RestSharp.IRestRequest request)
            {
                // Every request built through SetupRequest carries this header, so the key is sent
                // with each call and not only once per client.
                request.AddHeader("Authorization", "SSWS " + _apiKey);
            }
        }

        private readonly string _baseUrl;
        private readonly string _apiKey;
        private readonly int _timeoutMS;

        /// <summary>
        /// Resource path section containing the base API path for user calls.
        /// </summary>
        private const string _baseResource = "api/v1/users/";

        /// <summary>
        /// Sets up the request using the authenticator, returns the RestClient.
        /// </summary>
        /// <param name="request">The REST request used for the API call.</param>
        /// <returns>The pre-configured RestClient.</returns>
        private RestSharp.RestClient SetupRequest(ref RestSharp.RestRequest request)
        {
            //Just making sure.  Should always be Json.
            request.RequestFormat = RestSharp.DataFormat.Json;

            //Call builder to generate the RestClient.
            return new RestSharp.RestClient
            {
                BaseUrl = new System.Uri(_baseUrl),
                Authenticator = new OktaApiAuthenticator(_apiKey),
                Timeout = _timeoutMS,
                ReadWriteTimeout = _timeoutMS            
            };
        }

        /// <summary>
        /// Check to see if the REST call worked properly.
        /// </summary>
        /// <param name="response"> The REST response for the API call.</param>
        private void CheckResponse<T>(ref RestSharp.IRestResponse<T> response)
        {
            //Check rest specific exceptions
            if (response.ErrorException != null)
            {
                //This could fail if timeout is not set properly for large value items.            
                throw new System.ApplicationException("Error retrieving response.  Check inner details for more info.", response.ErrorException);
            }

            //Check transport exceptions
            if (response.ResponseStatus != RestSharp.ResponseStatus.Completed)
            {
                // Reached only when RestSharp raised no exception but the call still did not
                // complete, such as on a timeout or abort; HTTP error codes do not land here.
                throw new System.ApplicationException(string.Format("Error sending request: {0}", response.ResponseStatus.ToString()));
            }
        }

        /// <summary>
        /// Represents an object returning from the Okta API with some error handling support.
        /// </summary>
        public class OktaResponseObject
        {
            /// <summary>
            /// Filled from the HTTP response after deserialization, not from the JSON body, so it
            /// holds the status even when the body only carries errorCode and errorSummary.
            /// </summary>
            public System.Net.HttpStatusCode statusCode { get; set; }
            public string errorCode { get; set; }
            public string errorSummary { get; set; }

            public override string ToString()
            {
                System.Text.StringBuilder outPut = new System.Text.StringBuilder();

                outPut.Append("statusCode: ").AppendLine(statusCode.ToString())
                      .Append("errorCode: ").AppendLine(errorCode)
                      .Append("errorSummary: ").AppendLine(errorSummary);

                return outPut.ToString();
            }            
        }

        /// <summary>
        /// If issues sending REST request, will throws an error.
        /// If succesful, returns a list of items in type specified.
        /// </summary>
        /// <typeparam name="T">Type to expect returned.</typeparam>
        /// <param name="request"> The REST request for the API call.</param>
        /// <returns>Generic list of items in the specified type.</returns>
        public System.Collections.Generic.List<T> ExecuteList<T>(RestSharp.RestRequest request) where T : new()
        {
            // A new RestClient is built for each call, so the base URL, key and timeout are read
            // fresh every time and no client is shared between calls.
            RestSharp.RestClient client = SetupRequest(ref request);

            //Execute using generic method
            RestSharp.IRestResponse<System.Collections.Generic.List<T>> response = client.Execute<System.Collections.Generic.List<T>>(request);

            //Check for exceptions and throw if found.
            CheckResponse<System.Collections.Generic.List<T>>(ref response);

            //Sets the http status code of the response on every item in the list.
            System.Collections.Generic.List<T> data = response.Data;

            // Data is null when the body could not be read as a list, so the loop is skipped and
            // null is returned to the caller rather than an empty list.
            if (data != null)
                foreach (T item in data)
                {
                    // The runtime check lets ExecuteList serve any element type; only
                    // OktaResponseObject items get the status, others are returned untouched.
                    if (item is OktaResponseObject)
                        ((OktaResponseObject)(object)item).statusCode = response.StatusCode;
                }

            // The status is set on each item because the list itself has no field for it; an empty
            // list carries no status at all.
            return data;
        }

        /// <summary>
        /// If issues sending REST request, will throws an error.
        /// If succesful, will return the object in the response that is the "response" object in the JSON.  Usually contains more than one object in the JSON response.
        /// </summary>
        /// <typeparam name="T">Type of object to expect in response.</typeparam>
        /// <param name="request">The REST request to send.</param>
        /// <returns>The desired response object.</returns>
        public T Execute<T>(RestSharp.RestRequest request) where T : new()
        {
            RestSharp.RestClient client = SetupRequest(ref request);

            //Execute using generic method
            RestSharp.IRestResponse<T> response = client.Execute<T>(request);

            //Check for exceptions and throw if found.
            CheckResponse(ref response);

            //Sets the http response to the status code received from Okta.
            if (response.Data is OktaResponseObject)
                ((OktaResponseObject)(object)response.Data).statusCode = response.StatusCode;

            // Data can be null if the body did not deserialize into T, even though CheckResponse
            // passed, so callers must check before reading fields.
            return response.Data;
        }

        /*
         * Some implemented samples of the API.  Only including these here to show how to implement
         * within the current code structure.
         * 
         * For a full list of what API calls are available see here:
         *      http://developer.okta.com/docs/api.html 
         */
        public OktaApi.User GetUser(string username)
        {
            //Accepted TLS v1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            RestSharp.RestRequest request = new RestSharp.RestRequest();

            request.Resource = _baseResource + "{userName}";
            // As a URL segment the user name replaces {userName} in the resource path.
            request.AddParameter("userName", username, RestSharp.ParameterType.UrlSegment);

            return Execute<OktaApi.User>(request);
        }

        public System.Collections.Generic.List<OktaApi.Factor> ListFactors(string userId)
        {
            //Accepted TLS v1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            RestSharp.RestRequest request = new RestSharp.RestRequest();

            request.Resource = _baseResource + "{userId}/factors";

            // Replaces {userId} in the resource path, so the value is the user's id and not the
            // login name.
            request.AddParameter("userId", userId, RestSharp.ParameterType.UrlSegment);

            return ExecuteList<Factor>(request); //Return all items of type Factor
        }

        /// <summary>
        /// Given the userId[username], factorId[MFA var obtained from okta via usernam/userId], 
        /// and otp (specified by the user) will verify the otp against the specified factor on the user
        /// hosted on the okta server.
        /// </summary>
        /// <param name="userId">The id for the user( from okta).</param>
        /// <param name="factorId">Some MFA reference variable obtained from the username/userId</param>
        /// <param name="otp">The one time password for the MFA.</param>
        /// <returns>The factor verification result.</returns>
        public OktaApi.FactorResult VerifyTotpFactor(string userId, string factorId, string otp)
        {
            //Accepted TLS v1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // POST is needed here; the other calls use RestRequest's default method.
            RestSharp.RestRequest request = new RestSharp.RestRequest(RestSharp.Method.POST);

            request.Resource = _baseResource + "{userId}/factors/{factorId}/verify";

            request.AddParameter("userId", userId, RestSharp.ParameterType.UrlSegment);
            request.AddParameter("factorId", factorId, RestSharp.ParameterType.UrlSegment);

            // Serialized with the property name as written, so the body has a single passCode
            // field.
            request.AddJsonBody(new PassCodeObject(otp));

            // A rejected passcode usually comes back as an HTTP error with errorCode and
            // errorSummary filled and no exception, so callers should check statusCode as well as
            // factorResult.
            return Execute<FactorResult>(request);
        }

        /// <summary>
        /// Only id is mapped; other fields in the user JSON are ignored by the deserializer.
        /// </summary>
        public class User : OktaResponseObject
        {
            public string id { get; set; }

            public override string ToString()
            {
                System.Text.StringBuilder outPut = new System.Text.StringBuilder();

                outPut.AppendLine(this.GetType().Name).Append("userId: ").AppendLine(id).Append(base.ToString());

                return outPut.ToString();
            }
        }

        /// <summary>
        /// status is kept as the raw string sent back by the service.
        /// </summary>
        public class Factor : OktaResponseObject
        {
            public string id { get; set; }
            public string factorType { get; set; }
            public string status { get; set; }

            public override string ToString()
            {
                System.Text.StringBuilder outPut = new System.Text.StringBuilder();

                outPut.Append("factorId: ").AppendLine(id)
                      .Append("factorType: ").AppendLine(factorType)
                      .Append("status: ").AppendLine(status).Append(base.ToString());

                return outPut.ToString();
            }
        }

        public class FactorResult : OktaResponseObject
        {
            public string factorResult { get; set; }

            public override string ToString()
            {
                System.Text.StringBuilder outPut = new System.Text.StringBuilder();

                outPut.AppendLine(this.GetType().Name);
                outPut.Append("factorResult: ").AppendLine(factorResult).Append(base.ToString());

                return outPut.ToString();
            }
        }

        /// <summary>
        /// Exists only to shape the JSON body of the verify request.
        /// </summary>
        public class PassCodeObject
        {
            public PassCodeObject(string otp)
            {
                passCode = otp;
            }

            public string passCode { get; set; }
        }
    }
}
