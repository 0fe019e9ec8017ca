using SecApiLib;
using user;
using PelleNex;
using TraceLib;
using System.Data.Common;
using System.Net.Sockets;

using Newtonsoft.Json.Linq;

using json;



namespace PelleNex
{
}
