/*
 * Declares publishing on a given port, stopping it, a client-connected notification and forced
 * client resolution.
 */
namespace SystemMigration.Core.AutoLoader.ServicePublishing;

public interface IServicePublisher
{
    void Publish(int port);
    void StopPublishing();
    void OnClientConnected();
    void ForceClientResolution();
}
