// Stand-in for ServiceStack v3's hosting (ServiceStack.ServiceInterface.Service,
// ServiceStack.WebHost.Endpoints.AppHostBase and its HTTP handler), written from this project's
// callers: services of the app host's assemblies answer the request DTOs whose [Route] matches the
// path and verb; the DTO is filled from the JSON body and the query string and the answer is JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using ServiceStack.ServiceHost;
using ServiceStack.Text;

namespace ServiceStack.ServiceInterface
{
    /// <summary>
    /// Base class of services: a public Get, Post or Any method taking a request DTO answers it.
    /// </summary>
    public abstract class Service
    {
    }
}

namespace ServiceStack.WebHost.Endpoints
{
    public abstract class AppHostBase
    {
        private readonly Assembly[] serviceAssemblies;

        /// <summary>
        /// serviceName is ignored in this stub, while ServiceStack uses it to name the service on
        /// its metadata pages.
        /// </summary>
        protected AppHostBase(string serviceName, params Assembly[] assembliesWithServices)
        {
            serviceAssemblies = assembliesWithServices;
        }

        public static AppHostBase Instance { get; private set; }
        internal List<MethodInfo> ServiceMethods { get; private set; }

        public abstract void Configure();

        public void Init()
        {
            // Only Get, Post and Any methods are taken. ServiceStack also dispatches Put, Delete,
            // Patch and its other verb methods.
            ServiceMethods = serviceAssemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(ServiceInterface.Service).IsAssignableFrom(t) && !t.IsAbstract)
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                .Where(m => new[] { "Get", "Post", "Any" }.Contains(m.Name) && m.GetParameters().Length == 1)
                .ToList();
            Instance = this;
            Configure();
        }
    }

    /// <summary>
    /// Answers api* requests: the path below "api" is matched against the request DTOs' routes.
    /// </summary>
    public class ServiceStackHttpHandlerFactory : IHttpHandlerFactory
    {
        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            return new ServiceHandler();
        }

        public void ReleaseHandler(IHttpHandler handler)
        {
        }
    }

    internal class ServiceHandler : IHttpHandler
    {
        public bool IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            var path = request.Path;
            path = "/" + path.Substring(path.IndexOf("/api", StringComparison.OrdinalIgnoreCase) + 4).Trim('/');
            var verb = request.RequestType.ToUpperInvariant();

            // Route paths are compared whole, so a {Name} placeholder matches only its own literal
            // text. ServiceStack matches any segment there and fills the DTO from it.
            var method = AppHostBase.Instance.ServiceMethods
                .Where(m => m.Name.ToUpperInvariant() == verb || m.Name == "Any")
                .FirstOrDefault(m => m.GetParameters()[0].ParameterType.GetCustomAttributes<RouteAttribute>()
                    .Any(r => string.Equals(r.Path.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase)
                        && (r.Verbs == null || r.Verbs.ToUpperInvariant().Split(',', ' ').Contains(verb))));
            if (method == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            var requestType = method.GetParameters()[0].ParameterType;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            var dto = (body.Trim().Length > 0 ? JsonSerializer.DeserializeFromString(body, requestType) : null)
                ?? Activator.CreateInstance(requestType);
            foreach (var property in requestType.GetProperties().Where(p => p.CanWrite && request.QueryString[p.Name] != null))
            {
                property.SetValue(dto, ConvertTo(request.QueryString[property.Name], property.PropertyType));
            }

            var service = Activator.CreateInstance(method.DeclaringType);
            // An exception from the service escapes here. ServiceStack would instead write it as
            // an error answer carrying a ResponseStatus.
            var response = method.Invoke(service, new[] { dto });
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonSerializer.SerializeToString(response, response.GetType()));
        }

        private static object ConvertTo(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return value;
            if (type == typeof(Guid)) return Guid.Parse(value);
            if (type == typeof(DateTime)) return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
