/*
 * Defines an exception that carries a worker-endpoint failure message together with its cause.
 */
namespace NivalisUnofficialPatch.Hauling;

using System;
using Nivalis.GhostSystem.Ai;

internal sealed class WorkerEndpointException : Exception
{
    internal WorkerEndpointException(string message, Exception cause) : base(message, cause) { }
}
