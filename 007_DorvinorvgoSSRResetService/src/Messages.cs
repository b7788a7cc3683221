// The namespace of the service's messages: named by the management code, it holds no types yet.
namespace Dorvinor.vgoSSR.Messages
{
}
