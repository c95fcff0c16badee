/*
 * Plain input shapes: a condition with filter text and a type, and a filter holding an untyped
 * list of conditions.
 */
using System;
using System.Collections.Generic;

namespace Bpm.DynamicQL.InputDto
{
    public class Condition
    {
        public string Filter { get; set; }
        public string Type { get; set; }
    }
    public class FilterDto
    {
        public List<object> Conditions { get; set; }
    }
}
