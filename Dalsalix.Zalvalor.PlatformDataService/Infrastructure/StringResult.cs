/*
 * Wraps a response as either a plain result or validation failures, where statusCode 0 marks
 * success and 1 marks failure, and GetResponse shapes the output to match.
 */
using FluentValidation.Results;
using System;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class StringResult
    {
        private readonly object result;
        private readonly int statusCode;

        /// <summary>
        /// Overloads are chosen by static type, so a ValidationResult passed as object lands here
        /// and is returned unwrapped as a success.
        /// </summary>
        public StringResult(object result)
        {
            this.result = result;
            this.statusCode = 0;
        }

        public StringResult(ValidationResult validationResult)
        {
            this.result = validationResult;
            this.statusCode = 1;
        }

        public StringResult(string property, string error)
        {
            this.result = new ValidationResult(new[] { new ValidationFailure(property,error) });
            this.statusCode = 1;
        }

        public object GetResponse()
        {
            if (this.statusCode.Equals(0))
            {
                return this.result;
            }
            else
            {
                // Failures are wrapped as message empty, data holding the validation result, and
                // status 1.
                return new { message = string.Empty, data = this.result, status = 1 };
            }
        }
    }
}
