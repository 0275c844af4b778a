/*
 * Maps generic /v2/{pluralName} routes onto GenericManager by reflection. The plural route segment
 * is singularized and resolved to a model type in BaseModel's assembly and namespace. The matching
 * GenericManager method is then closed over that type and invoked, with request JSON deserialized
 * into the type and filter, sort, page, expand and include options read from the request. Any
 * exception, a failed lookup or a null manager result becomes a 400 response through
 * GenerateExtendedError. GetDataLog formats a dictionary as key = value lines.
 */
using FM.TheRest;
using FM.TheRest.Server;
using RalreRa.Core.Extensions;
using RalreRa.Core.Models;
using RalreRa.Core.Serialization;
using RalreRa.Server.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using Common.Queryable;
using System.Web;

namespace RalreRa.WebAPI.rest.v2
{
    public class Dispatcher
    {
        /// <summary>
        /// Uppercases the first character and looks the name up case-insensitively in BaseModel's
        /// namespace, so "license" is looked up as that namespace plus ".License". An empty string
        /// throws at type[0], and an unknown name throws instead of returning null.
        /// </summary>
        public static Type GetModelType(string type)
        {
            type = type[0].ToString().ToUpper() + type.Substring(1);
            var ns = typeof(BaseModel).Namespace;
            var result = typeof(BaseModel).Assembly.GetType(ns + "." + type, false, true);
            if (result == null)
                throw new Exception("The model '" + type + "' could not be found.");
            return result;
            
        }

        [TheRestEvent(EventType.Read, "/v2/{pluralName}/", Order = 2)]
        public static void GetEntityList(object sender, TheRestEventArgs e)
        {
            try
            {
            var type = GetModelType(e.GetParameter("pluralName").Singularize());

            var filters = e.GetFilters(type);
            var page = e.GetPage();
            var sorts = e.GetSorts(type);
            var count = 0;

            // count is read back from parameters[3] after Invoke, which is where reflection places
            // a by-ref argument's final value. It stays 0 if the manager does not set it.
            var method = typeof(GenericManager).GetMethod("GetEntityList").MakeGenericMethod(type);
                var parameters = new object[] { filters, sorts, page, count, e.GetExpand(), e.GetInclude() };
                var result = method.Invoke(type, parameters);
                count = (int)parameters[3];

                // The range is built from count, and its Start and Length are then replaced by the
                // page's values when paging was requested.
                e.ResponseRange = new Range(0, count, count);
                if (page != null)
                {
                    e.ResponseRange.Start = page.Start;
                    e.ResponseRange.Length = page.Length;
                }
                e.ResponseJson = JsonConvert.SerializeObject(result);
            } 
            catch(Exception ex) 
            { 
                GenerateExtendedError(e, ex);
                return;
            }
        }

        [TheRestEvent(EventType.Read, "/v2/{pluralName}/{id}", Order = 2)]
        public static void GetEntity(object sender, TheRestEventArgs e)
        {
            try
            {
            var type = GetModelType(e.GetParameter("pluralName").Singularize());
            var id = e.GetParameter<int>("id");
                var method = typeof(GenericManager).GetMethod("GetEntity").MakeGenericMethod(type);
                var parameters = new object[] { id, e.GetExpand(), e.GetInclude() };
                var result = method.Invoke(type, parameters);
                // A null result, for example no entity with that id, is reported as a 400 error
                // rather than a 404.
                if (result == null)
                {
                    GenerateExtendedError(e,new Exception("The " + type.Name + " could not be found."));
                    return;
                }
                e.ResponseJson = JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                GenerateExtendedError(e, ex);
                return;
            }
        }

        [TheRestEvent(EventType.Update, "/v2/{pluralName}/{id}", Order = 1)]
        public static void UpdateEntity(object sender, TheRestEventArgs e)
        {
            try
            {
            
            var id = e.GetParameter<int>("id");
            var type = GetModelType(e.GetParameter("pluralName").Singularize());

            // The same resolver instance is queried after deserialization, so it must be set on
            // the settings before DeserializeObject runs. Its specified properties go to
            // UpdateEntity along with the entity and the route id.
            var resolver = new PropertyTrackingContractResolver();
            var settings = RalreRa.Core.Serialization.SerializationSettings.GetDefaultSettings();

            settings.ContractResolver = resolver;
            var entity = JsonConvert.DeserializeObject(e.RequestJson, type, settings);
                var method = typeof(GenericManager).GetMethod("UpdateEntity").MakeGenericMethod(type);
                var parameters = new object[] { entity, id, resolver.GetSpecifiedProperties(), e.GetExpand() };
                var result = method.Invoke(type, parameters);
                if (result == null)
                {
                    GenerateExtendedError(e,new Exception("The " + type.Name + " could not be updated."));
                    return;
                }
                e.ResponseJson = JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                GenerateExtendedError(e, ex);
                return;
            }
        }


         [TheRestEvent(EventType.Delete, "/v2/{pluralName}/{id}", Order = 1)]
        public static void DeleteEntity(object sender, TheRestEventArgs e)
        {
            try
            {
            var id = e.GetParameter<int>("id");
            var type = GetModelType(e.GetParameter("pluralName").Singularize());

            // The body is deserialized without the settings object used by UpdateEntity and is
            // passed along with the route id.
            var entity = JsonConvert.DeserializeObject(e.RequestJson, type);
                var method = typeof(GenericManager).GetMethod("DeleteEntity").MakeGenericMethod(type);
                var parameters = new object[] { entity, id };
                var result = method.Invoke(type, parameters);
                if (result == null)
                {
                    GenerateExtendedError(e,new Exception("The " + type.Name + " could not be deleted."));
                    return;
                }
                e.ResponseJson = JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                GenerateExtendedError(e, ex);
                return;
            }
        }


        [TheRestEvent(EventType.Create, "/v2/{pluralName}", Order = 1)]
        public static void CreateEntity(object sender, TheRestEventArgs e)
        {
            try
            {
            var type = GetModelType(e.GetParameter("pluralName").Singularize());
            // The body is deserialized without the UpdateEntity settings. The manager's result is
            // serialized back, and a null result becomes a 400.
            var entity = JsonConvert.DeserializeObject(e.RequestJson, type);
                var method = typeof(GenericManager).GetMethod("CreateEntity").MakeGenericMethod(type);
                var parameters = new object[] { entity, e.GetExpand() };
                var result = method.Invoke(type, parameters);
                if (result == null)
                {
                    GenerateExtendedError(e,new Exception("The " + type.Name + " could not be created."));
                    return;
                }
                e.ResponseJson = JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                GenerateExtendedError(e, ex);
                return;
            }
        }


        /// <summary>
        /// Reports the innermost exception's message as Message and the outermost one's as
        /// InnerMessage, together with the raw URL, and always sets status 400. Walking inward
        /// matters because exceptions thrown inside MethodInfo.Invoke arrive wrapped in
        /// TargetInvocationException, whose own message is generic.
        /// </summary>
        private static void GenerateExtendedError(TheRestEventArgs e, Exception ex)
        {
            Exception inner = ex;

            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
            }
            e.ResponseJson = JsonConvert.SerializeObject(new
            {
                Message = inner.Message,
                InnerMessage = ex.Message,
                Url = e.Context.Request.RawUrl
            }); 

            e.StatusCode = HttpStatusCode.BadRequest;
        }

        /// <summary>
        /// Writes each entry as "key = value" on its own line; an empty dictionary gives an empty
        /// string.
        /// </summary>
        public static string GetDataLog(System.Collections.IDictionary target)
        {
            StringBuilder builder = new StringBuilder();
            if(target.Count>0)
            {
                foreach (System.Collections.DictionaryEntry entry in target)
	            {
                    builder.Append(entry.Key).Append( " = " ).Append(entry.Value).AppendLine();
	            }
               
            }
            return builder.ToString();
        }

    }
}
