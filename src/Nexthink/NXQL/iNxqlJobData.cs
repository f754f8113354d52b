/*
 * Describes one NXQL job: target name, engine, port, credential and an HTTP helper, the query text
 * with its platform and format, a timeout, and three processing steps for before, after and on
 * error.
 */
using LORDALIX.HTTP;
using LORDALIX.Security;
using System;

namespace LORDALIX.Nexthink.NXQL
{
    public interface iNxqlJobData
    {
        string Name { get; }
        string Engine { get; }
        string Port { get; }
        cCredential Credential
        {
            get;
        }
        cHttpHelper HttpHelper
        {
            get;
        }
        String NxqlQuery { get; }
        cNXQL.Platform Platform { get; }
        cNXQL.Format Format { get; }
        int Timeout { get; }
        cNxqlOrchestration.Processing PreProcessing { get; }
        cNxqlOrchestration.Processing PostProcessing { get; }
        cNxqlOrchestration.Processing ErrorProcessing { get; }
    }
}
