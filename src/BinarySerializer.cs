/*
 * Stores one object of type T in a file and reads it back, using DataContractSerializer, whose
 * stream writer emits XML rather than a binary format. Both methods catch every exception and log
 * only its message. As a result, a failed read returns default(T) and a failed write just returns,
 * so callers get no error signal.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace utilities
{
    public class BinarySerializer
    {
        public static T Deserialize<T>(string file)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            try
            {
                using (Stream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The serializer is built from typeof(T), so the file must hold data that was
                    // written for T or for a type whose data contract matches it.
                    return (T)serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.Message);
            }

            return default(T);
        }

        public static void Serialize<T>(T obj, string file)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            try
            {
                // FileMode.Create replaces any existing file. FileShare.None blocks every other
                // open of the file until the stream is disposed.
                using (Stream stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.WriteObject(stream, obj);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(ex.Message);
            }
        }
    }
}
