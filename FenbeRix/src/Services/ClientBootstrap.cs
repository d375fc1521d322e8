/*
 * The bundled bootstrap.json: the API endpoints the client asks first.
 */
namespace FenbeRix.Services;

internal sealed record ClientBootstrap(string[] ApiEndpoints);
