/*
 * An empty record that carries no data; only its type matters.
 */
namespace WelveRio.Messages;

internal record AllocatedJobsUpdated
{
}
