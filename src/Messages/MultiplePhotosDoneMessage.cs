/*
 * Record whose only payload is one relative path string, compared by value.
 */
namespace WelveRio.Messages;

internal record MultiplePhotosDoneMessage(string RelativePath);
