/*
 * Declares two serializable exceptions: one with empty, message and serialization constructors,
 * and one taking only a message, which SettingsLoader throws when a required setting cannot be
 * read.
 */
using System;
using System.Runtime.Serialization;

namespace CECommon.Exceptions
{
    [Serializable]
    public class StopApplicationException : Exception
    {
        public StopApplicationException() : base()
        {
        }
        public StopApplicationException(string message) : base(message)
        {
        }
        public StopApplicationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class LoadConfigFileException : Exception
    {
        public LoadConfigFileException(string message) : base(message)
        {
        }
    }
}
