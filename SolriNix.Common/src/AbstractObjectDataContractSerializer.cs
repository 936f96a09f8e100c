using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

// In Order to serialize non primitive types such as classes you need to use the KnownType attribute or tell WCF about your type via some other mechanism. 
// In order to go fully abstract what we will do is take advantage of the magic of the DataContractSerializer. 
// We will create a generic container class that has a member declared as Object. 
// Next lets tell the DataContractSerializer about this classes known types. 
// That way when we go to deserialize the Object we can handle any subtypes. 
// This resolves that problem saying "How do I serialize abstract objects in WCF?". 
// To serialize something using this class just wrap it using like this:
//       AbstractObjectDataContractSerializer<MyAbstractClass> serializer = new AbstractObjectDataContractSerializer<MyAbstractClass>();
//       serializer.Write(stream, someClass);
// and deserialize like this:
//       MyAbstractClass someClass = serializer.Read(stream);
namespace SolriNix.Common
{
   public class AbstractObjectDataContractSerializer<T>
   {
      [System.Reflection.ObfuscationAttribute]
      [System.Runtime.Serialization.DataContractAttribute(Name = "AbstractObjectHolder", Namespace = "urn:schemas-solrinix-de:common")]
      [System.Runtime.Serialization.KnownType("GetKnownTypes")]
      private struct ObjectHolder : IExtensibleDataObject
      {
         [System.Runtime.Serialization.DataMemberAttribute]
         public T Data { get; set; }

         public static IEnumerable<Type> GetKnownTypes()
         {
            return knownTypes ?? ReflectionTools.GetAllMatchingTypesInCurrentAppDomain<T>();
         }


         ExtensionDataObject IExtensibleDataObject.ExtensionData { get; set; }
      }

      private static IEnumerable<Type> knownTypes;
      private readonly DataContractSerializer serializer;

      public AbstractObjectDataContractSerializer()
      {
         serializer = new DataContractSerializer(typeof(ObjectHolder));
      }

      public static void RegisterKnowntypes(IEnumerable<Type> wellKnownTypes)
      {
         knownTypes = wellKnownTypes;
      }

      public static void RegisterKnowntypes(params Type[] wellKnownTypes)
      {
         RegisterKnowntypes((IEnumerable<Type>)wellKnownTypes);
      }

      public void Write(System.IO.Stream stream, T graph)
      {
         ObjectHolder holder = new ObjectHolder { Data = graph };
         serializer.WriteObject(stream, holder);
      }

      public void Write(System.Xml.XmlWriter writer, T graph)
      {
         ObjectHolder holder = new ObjectHolder { Data = graph };
         serializer.WriteObject(writer, holder);
      }

      public T Read(System.IO.Stream stream)
      {
         return ((ObjectHolder)serializer.ReadObject(stream)).Data;
      }

      public T Read(System.Xml.XmlReader reader)
      {
         return ((ObjectHolder)serializer.ReadObject(reader)).Data;
      }
   }
}
