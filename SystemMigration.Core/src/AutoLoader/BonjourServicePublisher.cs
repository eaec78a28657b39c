/*
 * Advertises the migration service over Bonjour with a per-instance random name, a fixed service
 * type and a TXT record. The TXT record is a dictionary that is built once and then kept and
 * changed. Publish starts the service on a given port. AddTxtRecord changes the dictionary and can
 * push the whole record again to the running service. The IBonjourServiceListener callbacks log
 * the outcome, and a failed start is also raised as a fatal error when a message hub is set.
 */
using SMBonjour;
using System;
using System.Collections.Generic;
using DrasaZa;
using SystemMigration.Services;
using SystemMigration.Services.Messaging;

namespace SystemMigration.Core.AutoLoader
{
    public class BonjourServicePublisher : IBonjourServiceListener
    {
        private readonly BonjourService _bonjourService;
        private readonly string _serviceName;
        private readonly string _serviceType;
        /// <summary>
        /// Holds the whole TXT record. Every update sends this entire dictionary, not just the
        /// changed key.
        /// </summary>
        private readonly Dictionary<string, object> _txtRecord;

        public IMessageHub MessageHub { get; init; }
        public string ServiceName => _serviceName;

        public BonjourServicePublisher()
        {
            // Random.Next excludes its upper bound, so the suffix lies between 10000000 and
            // 99999998 and always has eight digits, for example "AL-40213377".
            _serviceName = $"AL-{new Random().Next(10000000, 99999999)}";
            _serviceType = "_almigration._tcp";
            // "os-version" carries only the major number, so an OS version of 10.0.19045 is
            // advertised as "10". "client-version" is null if the assembly has no version, and
            // "capabilities" is a one-byte array.
            _txtRecord = new Dictionary<string, object>
            {
                ["version"] = "4",
                ["pc"] = "1",
                // we chop off .0 here: 11.0 -> 11
                ["os-version"] = $"{Environment.OSVersion.Version.Major}",
                ["client-version"] = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                // provide a "model name" to trick UMA's currently-strict checks,
                // just return public.generic-*
                ["model"] = "public.generic-pc",
                ["name"] = Environment.MachineName,
                ["capabilities"] = new byte[1],
            };
            // The service is given this instance as its listener, so the ServiceStarted,
            // ServiceNotStarted and ServiceError callbacks below come from it.
            _bonjourService = new (this);
        }
        
        public void Publish(int port)
        {
            Logging.Log($"Publishing Bonjour service {_serviceName} on port {port}");
            _bonjourService.Start(_serviceType, _serviceName, port, _txtRecord);
        }

        public void StopPublishing()
        {
            Logging.Log("Stopping Bonjour service " + _serviceName );
            _bonjourService.Stop();
        }

        public void OnClientConnected()
        {
            AddTxtRecord( "reconnect", "1", true );
        }

        public void ForceClientResolution()
        {
            AddTxtRecord( "last-updated", DateTime.Now.ToString( "u" ), true );
        }

        /// <summary>
        /// A duplicate key overwrites the earlier value. With updateService false, only the local
        /// dictionary changes, and the change is sent with the next UpdateTxtRecord or Publish.
        /// </summary>
        public void AddTxtRecord( string key, object value, bool updateService )
        {
            _txtRecord[key] = value;
            if( updateService )
            {
                _bonjourService.UpdateTxtRecord( _txtRecord );
            }
        }
        
        public void ServiceStarted(string name)
        {
            Logging.Log( "Published Bonjour service " + name ); 
        }

        public void ServiceNotStarted(string error)
        {
            Logging.Log( "Failed to publish Bonjour service " + _serviceName + ": " + error ); 
            // MessageHub is init-only and optional. When it was not set, the failure is only
            // logged.
            MessageHub?.Publish(this, new Services.Messaging.Messages.FatalErrorMessage( SharedResources.Strings.WARN_BONJOUR, error ) );
        }

        public void ServiceError(string error)
        {
            Logging.Log( "Bonjour service " + _serviceName + " encountered an error: " + error ); 
        }
    }
}
