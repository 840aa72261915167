/*
 * Internal record message identifying a consignment only by its integer id.
 */
namespace WelveRio.Messages;

record RemoveJobAcknowledgementEvent(int ConsignmentId);
