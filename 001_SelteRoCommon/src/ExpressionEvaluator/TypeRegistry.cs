/*
 * Name-to-type table for expressions. Nine primitive aliases are registered at construction, and
 * RegisterDefaultTypes adds DateTime, Convert and Math.
 */
using System;
using System.Collections.Generic;

namespace SelteRo.Common.ExpressionEvaluator
{
    public class TypeRegistry : Dictionary<string, Type>
    {
        public TypeRegistry()
        {
            Add("bool", typeof(bool));
            Add("byte", typeof(byte));
            Add("char", typeof(char));
            Add("int", typeof(int));
            Add("decimal", typeof(decimal));
            Add("double", typeof(double));
            Add("float", typeof(float));
            Add("object", typeof(object));
            Add("string", typeof(string));
        }

        /// <summary>
        /// Calling this twice throws ArgumentException, as Add rejects duplicate names.
        /// </summary>
        public void RegisterDefaultTypes()
        {
            Add("DateTime", typeof(DateTime));
            Add("Convert", typeof(Convert));
            Add("Math", typeof(Math));
        }
    }
}
