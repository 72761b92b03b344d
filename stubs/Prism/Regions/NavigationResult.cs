// Stand-in for Prism's Prism.Regions.NavigationResult: how a navigation request ended.
using System;

namespace Prism.Regions
{
    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, bool? result)
        {
            this.Context = context;
            this.Result = result;
        }

        public NavigationResult(NavigationContext context, Exception error)
        {
            this.Context = context;
            this.Error = error;
            this.Result = false;
        }

        public NavigationContext Context { get; }

        public bool? Result { get; }

        public Exception Error { get; }

        public bool Success => this.Result == true;

        public Exception Exception => this.Error;
    }
}
