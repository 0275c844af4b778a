/*
 * Declares an empty class marked TheRestSecurity(true) that defines no route handlers.
 */
using FM.TheRest;
using FM.TheRest.Server;
using RalreRa.Core.Models;
using RalreRa.Server.Managers;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.Rest
{
    [TheRestSecurity(true)]
    public class InternalChatRest
    {
        
    }
}
