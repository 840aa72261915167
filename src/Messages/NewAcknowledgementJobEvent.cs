/*
 * Internal record message carrying a read-only collection of newly allocated jobs, compared by
 * value.
 */
using VELVATRO.DTO;

namespace WelveRio.Messages;

record NewAcknowledgementJobEvent(IReadOnlyCollection<AllocatedJob> NewAllocatedJobs);
