/*
 * Concrete binding from a path and an optional source; Path is assigned first because setting
 * Source splits it.
 */
using System;
using System.Linq.Expressions;

namespace GalveTor
{
    public class Binding : BindingBase
    {
        public Binding(String path) 
        { 
            this.Path = path; 
        }

        public Binding(String path, object source)
        {
            this.Path = path;
            this.Source = source;
        }

    }
}
