namespace OVRTypingExtensionShared.services
{
}
