// Stand-in for ServiceStack v3's ServiceStack.ServiceHost and ServiceStack.ServiceInterface.ServiceModel
// types, written from this project's callers: request DTO markers and their metadata.
using System;

namespace ServiceStack.ServiceHost
{
    /// <summary>
    /// Marks a request DTO with the type of its answer.
    /// </summary>
    public interface IReturn<T>
    {
    }

    /// <summary>
    /// A path, and the verbs it answers, under which a request DTO is served.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path) : this(path, null)
        {
        }

        public RouteAttribute(string path, string verbs)
        {
            Path = path;
            Verbs = verbs;
        }

        public string Path { get; set; }
        public string Verbs { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>
    /// Documents one member of a request or answer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ApiMemberAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ParameterType { get; set; }
        public string DataType { get; set; }
    }
}

namespace ServiceStack.ServiceInterface.ServiceModel
{
    /// <summary>
    /// The error part of an answer: an empty status means success.
    /// </summary>
    public class ResponseStatus
    {
        public string ErrorCode { get; set; }
        public string Message { get; set; }
    }
}
