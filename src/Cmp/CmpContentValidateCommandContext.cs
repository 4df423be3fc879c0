/*
 * Answers a validation question with the create context's error rules. Once the facade sets
 * Evaluated, the errors collected are returned as a 200 verdict rather than as a failure response.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Service.V1.Problems;

namespace Dalnonix.Cms.Service.V1.Internal.Cmp;

/// What asking whether a create would be allowed works towards.
internal sealed class CmpContentValidateCommandContext : CmpContentCommandContext
{
    /// Whether the conformance check ran, which is what turns the errors it found into an answer rather than a reason the question could not be put.
    public bool Evaluated { get; set; }

    public override IActionResult ToActionResult()
    {
        if (!Evaluated)
        {
            // The check never ran, so the errors explain why the question could not be answered;
            // they go out as a problem response.
            return CreateProblemResult();
        }

        // The same errors the create would have answered with.
        var errors = new List<ErrorDetail>(AllErrors);
        // Valid is true only when no error was collected at all.
        return new OkObjectResult(new ContentValidationResult
        {
            Valid = errors.Count == 0,
            Errors = errors
        });
    }
}
