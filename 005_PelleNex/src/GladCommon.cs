using System.Net.Sockets;
using SecApiLib;
using System.Net.NetworkInformation;

using TraceLib;

using json;
using user;
using PelleNex;



using Newtonsoft.Json;
namespace PelleNex
{
}
