/*
 * Wraps RestSharp execution with timing, Serilog logging, retries and caching. Both Execute
 * overloads time the call and turn a thrown exception into a response carrying ErrorException.
 * They log the outcome in their finally block through ExecuteToLog, which first masks an Authkey
 * property in the body. SafeExecute repeats Execute under a Polly wait-and-retry policy, so every
 * attempt is logged. CachedExecute stores the result in a LazyCache entry keyed by resource and
 * parameters, and drops failed results. In Execute, a null client or request throws
 * ArgumentNullException before anything is sent.
 */
using Clients.Dejavoo.Models;
using LazyCache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Clients.Dejavoo.Extensions
{
    internal static class RestClientExtensions
    {
        /// <summary>
        /// Logs at error or information level depending on the outcome, using a request summary and
        /// a response summary. The whole body sits in try/catch, so an exception while logging is
        /// logged and swallowed rather than reaching Execute's caller.
        /// </summary>
        private static void ExecuteToLog(RestClient client, RestRequest request, RestResponse response, ILogger logger, Stopwatch stopwatch)
        {
            try
            {
                var query = request.Resource;
                // Only GetOrPost parameters are listed, so query-string parameters such as those
                // CommonClient adds are left out. The path logged below is AbsolutePath, which has
                // no query string.
                var parameters = request.Parameters?.Where(i => i.Type == ParameterType.GetOrPost).Select(item => (item.Name, item.Value));
                var headers = request.Parameters?.Where(i => i.Type == ParameterType.HttpHeader).Select(item => item.Name);
                // Takes the value of the first RequestBody parameter. With no body parameter the
                // default tuple yields null, which WithoutAuthKey returns unchanged.
                var body = WithoutAuthKey(request.Parameters?.Where(i => i.Type == ParameterType.RequestBody).Select(item => (item.Name, item.Value)).FirstOrDefault().Value);

                var requestLog = new { query, parameters, headers, body };
                var responseLog = new
                {
                    stopwatch.Elapsed,
                    StatusCode = response?.StatusCode,
                    Content = response?.Content,
                    ErrorMessage = response?.ErrorMessage,
                    ResponseUri = response?.ResponseUri?.GetLeftPart(UriPartial.Path),
                };

                // A null response logs only the method and the path, without either summary.
                if (response == null)
                {
                    logger?.Error("{Method} {AbsolutePath} failed.", request.Method, client.BuildUri(request).AbsolutePath);
                }
                else if (response.ErrorException != null || !response.IsSuccessful)
                {
                    // Only an exception whose exact type is TaskCanceledException gets the short
                    // timeout line without summaries. A subclass of it takes the detailed branch.
                    if (response.ErrorException?.GetType() == typeof(TaskCanceledException))
                        logger.Error("{Method} {AbsolutePath} failed: Response timed out.", request.Method, client.BuildUri(request).AbsolutePath);
                    else
                        logger.Error(
                            response.ErrorException,
                            "{Method} {AbsolutePath} failed.\n{@Request}\n{@Response}",
                            request.Method,
                            client.BuildUri(request).AbsolutePath,
                            requestLog,
                            responseLog);
                }
                else
                {
                    logger?.Information(response.ErrorException, "{Method} {AbsolutePath}\n{@Request}\n{@Response}", request.Method, client.BuildUri(request).AbsolutePath, requestLog, responseLog);
                }
            }
            catch (Exception exception)
            {
                logger?.Error(exception, exception.Message);
            }
        }

        /// <summary>
        /// Serializes the body into a new JToken, so the request's own body object is left as it
        /// was. Bodies that are not JSON objects, such as arrays or strings, are returned as given.
        /// Only a top-level property matching Authkey case-insensitively is masked: {Tpn:"1",
        /// authKey:"k"} becomes a dictionary with authKey "***". Nested keys stay as they are.
        /// </summary>
        private static object WithoutAuthKey(object body)
        {
            if (body is null || !(JToken.FromObject(body) is JObject json))
            {
                return body;
            }

            var authKey = json.Property("Authkey", StringComparison.OrdinalIgnoreCase);
            if (authKey != null)
            {
                authKey.Value = "***";
            }

            return json.ToObject<Dictionary<string, object>>();
        }

        /// <summary>
        /// Returns RestSharp's typed response. On any exception it returns a new response with
        /// ErrorException and ErrorMessage set and StatusCode left at 0, which matches
        /// SafeExecute's retry conditions.
        /// </summary>
        public static RestResponse<T> Execute<T>(this RestClient client, RestRequest request, ILogger logger)
        {
            if (client is null)
            {
                throw new ArgumentNullException(nameof(client));
            }
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            RestResponse<T> restResponse = null;

            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Assigning inside the return lets the finally block log the same response that is
                // returned.
                return restResponse = client.Execute<T>(request);
            }
            catch (Exception ex)
            {
                logger?.Error(ex, ex.Message);

                return restResponse = new RestResponse<T>
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                };
            }
            finally
            {
                stopwatch.Stop();
                // Runs on both the success path and the exception path. The stopwatch stops first,
                // so the logged Elapsed excludes the logging itself.
                ExecuteToLog(client, request, restResponse, logger, stopwatch);
            }
        }
        /// <summary>
        /// Same flow as the typed overload, for an untyped response.
        /// </summary>
        public static RestResponse Execute(this RestClient client, RestRequest request, ILogger logger)
        {
            if (client is null)
            {
                throw new ArgumentNullException(nameof(client));
            }
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            RestResponse restResponse = null;

            var stopwatch = Stopwatch.StartNew();
            try
            {
                return restResponse = client.Execute(request);
            }
            catch (Exception ex)
            {
                logger?.Error(ex, ex.Message);
                return restResponse = new RestResponse
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                };
            }
            finally
            {
                stopwatch.Stop();
                ExecuteToLog(client, request, restResponse, logger, stopwatch);
            }
        }

        /// <summary>
        /// Retries when StatusCode is 0 or ErrorException is set, waiting sleepSeconds between
        /// attempts. With the defaults that means up to 6 attempts separated by 5 one-second waits.
        /// When the retries run out, the last response is returned, not thrown.
        /// </summary>
        public static RestResponse<T> SafeExecute<T>(this RestClient client, RestRequest request, ILogger logger, int retryCount = 5, int sleepSeconds = 1)
            where T : class
        {
            if (client is null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            return
                Policy
                .HandleResult<RestResponse<T>>(item => item.StatusCode == 0)
                .OrResult(item => item.ErrorException != null)
                .WaitAndRetry(
                    retryCount,
                    item => TimeSpan.FromSeconds(sleepSeconds),
                    (restResponse, timeSpan, retryNumber, context) => logger.Information(
                        "Request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. Uri={ResponseUri}; RequestResponse={Content}",
                        restResponse.Result.StatusCode,
                        timeSpan,
                        retryNumber,
                        restResponse.Result.ResponseUri?.GetLeftPart(UriPartial.Path),
                        restResponse.Result.Content))
                .Execute(() => client.Execute<T>(request, logger));
        }
        /// <summary>
        /// Retries only on StatusCode 0. A response that has a status code and also an
        /// ErrorException is returned without a retry.
        /// </summary>
        public static RestResponse SafeExecute(this RestClient client, RestRequest request, ILogger logger, int retryCount = 5, int sleepSeconds = 1)
        {
            if (client is null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            return
                Policy
                .HandleResult<RestResponse>(item => item.StatusCode == 0)
                .WaitAndRetry(
                    retryCount,
                    item => TimeSpan.FromSeconds(sleepSeconds),
                    (restResponse, timeSpan, retryNumber, context) => logger.Information(
                        "Request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. Uri={ResponseUri}; RequestResponse={Content}",
                        restResponse.Result.StatusCode,
                        timeSpan,
                        retryNumber,
                        restResponse.Result.ResponseUri?.GetLeftPart(UriPartial.Path),
                        restResponse.Result.Content))
                .Execute(() => client.Execute(request, logger));
        }

        /// <summary>
        /// The key joins the resource with the JSON of each parameter's type, name and value. A
        /// cache hit therefore needs the same parameters in the same order. Without expires, the
        /// cache's default policy applies; with it, the entry expires absolutely at now plus
        /// expires, for example now plus 90 seconds. A null logger bypasses the logging wrapper.
        /// </summary>
        public static RestResponse<T> CachedExecute<T>(this RestClient client, RestRequest request, ILogger logger, IAppCache appCache, TimeSpan? expires = null)
            where T : class
        {
            if (client is null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            var key = $"{request.Resource}-{JsonConvert.SerializeObject(request.Parameters?.Select(item => new { item.Type, item.Name, item.Value }))}";

            RestResponse<T> restResponse = null;

            if (!expires.HasValue)
                restResponse = appCache.GetOrAdd(key, () => logger is null ? client.Execute<T>(request) : client.Execute<T>(request, logger));
            else
                restResponse = appCache.GetOrAdd(key, () => logger is null ? client.Execute<T>(request) : client.Execute<T>(request, logger), DateTimeOffset.Now.AddSeconds(expires.Value.TotalSeconds));

            // A failed response is still returned to this caller but is removed from the cache, so
            // the next call sends the request again.
            if (!restResponse.IsSuccessful)
                appCache.Remove(key);

            return restResponse;
        }
    }
}
