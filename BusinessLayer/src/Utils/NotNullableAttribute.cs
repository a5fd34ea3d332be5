/*
 * Marker attribute, valid on properties only, carrying no data of its own.
 */
using System;

namespace BusinessLayer.Utils
{
    [AttributeUsage(AttributeTargets.Property)]
    class NotNullableAttribute : Attribute { }
}
