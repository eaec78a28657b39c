/*
 * Sends an HTTP POST and blocks for the response; construction first forces TLS 1.2 on OS version
 * 6.1.
 */
using System;
using System.Net;
using System.Net.Http;

namespace SystemMigration.Analytics;

public class HttpClient : IHttpClient
{
    public HttpClient()
    {
        Version OS = Environment.OSVersion.Version;
        if (OS.Major == 6 && OS.Minor == 1) // Windows 7 or Windows Server 2008 R2
        {
            // ServicePointManager is static, so this changes the whole process's setting, not one
            // instance's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }
    }
    
    public HttpResponseMessage Post(Uri uri, HttpContent content)
    {
        using var httpClient = new System.Net.Http.HttpClient();
        return httpClient.PostAsync(uri, content).GetAwaiter().GetResult();
    }
}
