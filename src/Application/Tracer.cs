/*
 * Brackets a piece of work in the ASP.NET page trace. BeginTrace writes a begin entry at once and
 * returns a scope whose Dispose writes the matching end entry under the same category, so a using
 * block around the work gives both lines.
 */
using System;
using System.Web;

namespace Autodesk.Productstream.Compass.Webserver.Application
{
    public interface ITracer : IDisposable
    {
    }

    /// <summary>
    /// Writes the begin and the end of a piece of work to the page trace.
    /// </summary>
    public class Tracer
    {
        public ITracer BeginTrace(string category, string name, TraceContext trace)
        {
            return new Scope(category, name, trace);
        }

        private class Scope : ITracer
        {
            private readonly string category;
            private readonly string name;
            private readonly TraceContext trace;

            public Scope(string category, string name, TraceContext trace)
            {
                this.category = category;
                this.name = name;
                this.trace = trace;
                trace.Write(category, "Begin " + name);
            }

            public void Dispose()
            {
                // Each call to Dispose writes another end entry.
                trace.Write(category, "End " + name);
            }
        }
    }
}
