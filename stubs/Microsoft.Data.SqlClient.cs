// Stand-in: Microsoft.Data.SqlClient can't be had for net48 here (its native SNI package is not
// served and would not load under Mono); its types are handed on to the framework's System.Data.SqlClient.
global using SqlConnection = System.Data.SqlClient.SqlConnection;
global using SqlCommand = System.Data.SqlClient.SqlCommand;
global using SqlException = System.Data.SqlClient.SqlException;

namespace Microsoft.Data.SqlClient { }
