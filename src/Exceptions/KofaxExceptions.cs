/*
 * Defines the serializable exception types the connector throws when capture-side work fails. Most
 * derive from the abstract KofaxException, so a single catch of that base handles all of them.
 * Each class forwards the standard empty, message and serialization constructors to its base. The
 * two import exceptions also carry the KcDocStruct page that was being processed.
 * InvalidKofaxCaptureVersionException is the exception here that derives from CECommon's
 * StopApplicationException instead, so a catch of KofaxException does not intercept it.
 */
using CEConnectorKC.Structures;
using System;
using System.Runtime.Serialization;

namespace CEConnectorKC.Exceptions
{
    #region Kofax Exceptions

    /// <summary>
    /// Abstract, so it is never thrown directly; it exists so that callers can catch any of the
    /// connector's capture errors with one clause.
    /// </summary>
    [Serializable]
    public abstract class KofaxException : Exception
    {
        public KofaxException() : base()
        {
        }
        public KofaxException(string message) : base(message)
        {
        }
        /// <summary>
        /// The serialization constructor lets instances be rebuilt from SerializationInfo, which is
        /// what the Serializable attribute on each derived class relies on.
        /// </summary>
        public KofaxException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class KofaxNotLicensedException : KofaxException
    {
        public KofaxNotLicensedException() : base()
        {
        }
        public KofaxNotLicensedException(string message) : base(message)
        {
        }
        public KofaxNotLicensedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class KofaxCreateObjectException : KofaxException
    {
        public KofaxCreateObjectException() : base()
        {
        }
        public KofaxCreateObjectException(string message) : base(message)
        {
        }
        public KofaxCreateObjectException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class KofaxMismatchedFieldException : KofaxException
    {
        public KofaxMismatchedFieldException() : base()
        {
        }
        public KofaxMismatchedFieldException(string message) : base(message)
        {
        }
        public KofaxMismatchedFieldException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Signals a failure while importing a file into capture, and can name the page involved
    /// through ErrorPage.
    /// </summary>
    [Serializable]
    public class KofaxImportFileException : KofaxException
    {
        public KofaxImportFileException() : base()
        {
        }
        public KofaxImportFileException(string message) : base(message)
        {
        }
        public KofaxImportFileException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
        /// <summary>
        /// Records the page being processed when the import failed, so a handler can report or skip
        /// that particular page.
        /// </summary>
        public KofaxImportFileException(string message, KcDocStruct errPage) : base(message)
        {
            ErrorPage = errPage;
        }
        /// <summary>
        /// Stays null when any constructor other than the message-and-page one is used, so readers
        /// must check it before use.
        /// </summary>
        public KcDocStruct ErrorPage { get; set; }
    }

    /// <summary>
    /// Carries the same page information as KofaxImportFileException but is a separate type, so the
    /// two failures can be caught and handled differently.
    /// </summary>
    [Serializable]
    public class KofaxImportBackupFileException : KofaxException
    {
        public KofaxImportBackupFileException() : base()
        {
        }
        public KofaxImportBackupFileException(string message) : base(message)
        {
        }
        /// <summary>
        /// Stores the failing page in ErrorPage in the same way as the import-file exception.
        /// </summary>
        public KofaxImportBackupFileException(string message, KcDocStruct errPage) : base(message)
        {
            ErrorPage = errPage;
        }
        public KcDocStruct ErrorPage { get; set; }
        public KofaxImportBackupFileException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class KofaxObjectDoesntExistException : KofaxException
    {
        public KofaxObjectDoesntExistException() : base()
        {
        }
        public KofaxObjectDoesntExistException(string message) : base(message)
        {
        }
        public KofaxObjectDoesntExistException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Lets callers tell the case where no published batch classes exist apart from other capture
    /// errors.
    /// </summary>
    [Serializable]
    public class NoPublishedBatchClassesException : KofaxException
    {
        public NoPublishedBatchClassesException() : base()
        {
        }
        public NoPublishedBatchClassesException(string message) : base(message)
        {
        }
        public NoPublishedBatchClassesException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

    }

    /// <summary>
    /// Derives from StopApplicationException rather than KofaxException, so handlers written for
    /// KofaxException will not catch it.
    /// </summary>
    [Serializable]
    public class InvalidKofaxCaptureVersionException : CECommon.Exceptions.StopApplicationException
    {
        public InvalidKofaxCaptureVersionException() : base()
        {
        }
        public InvalidKofaxCaptureVersionException(string message) : base(message)
        {
        }
        public InvalidKofaxCaptureVersionException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
    #endregion
}
