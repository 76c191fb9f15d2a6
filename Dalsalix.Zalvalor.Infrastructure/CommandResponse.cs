/*
 * Carries a command's result back to its caller. Validation failures are held in one
 * FluentValidation result, which is hidden from JSON, while the messages and the status code
 * derived from it are serialized. The DML variant adds the audit fields of the changed record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// The outcome of a command: its validation failures, their messages, and StatusCode 0 when
    /// there are none.
    /// </summary>
    public class CommandResponse
    {
        private ValidationResult errors = new ValidationResult();

        public CommandResponse()
        {
        }

        public CommandResponse(ValidationResult validationResult)
        {
            this.Errors = validationResult;
        }

        [JsonIgnore]
        public ValidationResult Errors
        {
            get { return this.errors; }
            // A null result is replaced by an empty one, so errors is never null and the members
            // below need no null checks.
            set { this.errors = value ?? new ValidationResult(); }
        }

        /// <summary>
        /// The messages are copied into an array when read, so later failures do not change a list
        /// already taken.
        /// </summary>
        public IEnumerable<string> ErrorMessages => this.errors.Errors.Select(e => e.ErrorMessage).ToArray();

        public int StatusCode => this.errors.IsValid ? 0 : 1;

        /// <summary>
        /// Adding any failure makes IsValid false, so StatusCode turns from 0 to 1.
        /// </summary>
        public void SetError(string property, string message)
        {
            this.errors.Errors.Add(new ValidationFailure(property, message));
        }
    }

    public class DmlCommandResponse : CommandResponse
    {
        public DmlCommandResponse()
        {
        }

        public DmlCommandResponse(ValidationResult validationResult) : base(validationResult)
        {
        }

        public DateTime LastUpdateDate { get; set; }
        public string LastUpdatedBy { get; set; }
        public DateTime CreateDate { get; set; }
        public string CreatedBy { get; set; }
    }
}
