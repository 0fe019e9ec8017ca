using user;
using PelleNex;
using System.Data.Common;
using System.Net.Sockets;

using Newtonsoft.Json.Linq;




namespace PelleNex
{
}
