/*
 * Attribute carrying a target path string and an object type, both fixed at construction.
 */
using System;
using Core.Serializer;

namespace RDM;

[SerializerIgnore]
public class MapToAttribute : Attribute
{
    public string TargetPath { get; }
    public Type ObjectType { get; }

    public MapToAttribute(string targetPath, Type objectType) 
    { 
        TargetPath = targetPath;
        ObjectType = objectType;
    }

}
