using SecApiLib;
using user;
using PelleNex;
using TraceLib;
using json;



namespace PelleNex
{
}
