/*
 * Callback that supplies the Page shown for each newly created Session.
 */
namespace LanteVio.AjaxServer
{
using Ajax;
using Html;

public interface ISessionHandler
{
	Page OnNewSession(Session session);
}
}
