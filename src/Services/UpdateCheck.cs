using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace RdpMAN.Services;

/// <summary>The outcome of an update server probe.</summary>
public sealed record UpdateCheck(bool Reachable, bool Available, Version Version, string PayloadPath);
