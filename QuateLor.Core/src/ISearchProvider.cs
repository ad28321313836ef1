/*
 * Turns a query string into the Uri used to run a search.
 */
namespace QuateLor.Core;
public interface ISearchProvider{Uri BuildSearchUri(string query);}
