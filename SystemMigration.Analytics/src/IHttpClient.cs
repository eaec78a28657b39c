/*
 * Declares a blocking POST that returns the response message directly.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace SystemMigration.Analytics;

public interface IHttpClient
{
    HttpResponseMessage Post(Uri uri, HttpContent content);
}
