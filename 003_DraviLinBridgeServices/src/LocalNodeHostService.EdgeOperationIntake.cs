using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Hybrid;
using DraviLin.PosKernel;
using DraviLin.Shared.Api;
using DraviLin.Shared.Hybrid;
using DraviLin.Shared.Security;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService;
