/*
 * Result value returned by the configuration methods: an outcome, an optional value on success and
 * an error message on failure, built by the Success and Failure factories or the full constructor,
 * with private setters so it is not changed afterwards.
 */
using System;

namespace OutlookAgentLib
{
    public struct OperationResult
    {
        public OperationOutcome Result { get; private set; }
        public Object Value { get; private set; }
        public string ErrorMessage { get; private set; }
        public static OperationResult Success()
        {
            return new OperationResult()
            {
                Result = OperationOutcome.Success
            };
        }

        public static OperationResult Success(Object value)
        {
            return new OperationResult()
            {
                Result = OperationOutcome.Success,
                Value = value
            };
        }

        /// <summary>
        /// Stores ex.ToString(), so the message holds the exception type, text and stack trace;
        /// only the string overload yields messages that callers compare with error constants.
        /// </summary>
        public static OperationResult Failure(Exception ex)
        {
            return new OperationResult()
            {
                Result = OperationOutcome.Failure,
                ErrorMessage = ex.ToString()
            };
        }
        public static OperationResult Failure(string errorMessage)
        {
            return new OperationResult()
            {
                Result = OperationOutcome.Failure,
                ErrorMessage = errorMessage
            };
        }

        public OperationResult(OperationOutcome result, Object value, string errorMessage)
        {
            Result = result;
            Value = value;
            ErrorMessage = errorMessage;
        }   
    }
}
