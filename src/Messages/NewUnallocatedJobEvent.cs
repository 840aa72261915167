/*
 * Internal record message carrying a single allocated job, compared by value like any record.
 */
using VELVATRO.DTO;

namespace WelveRio.Messages;

record NewUnallocatedJobEvent(AllocatedJob UnAllocatedJob);
