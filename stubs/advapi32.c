/*
 * Stand-in for advapi32.dll's LogonUser, which DordaVio.Storage.AuthUser calls for a user linked
 * to a Windows account. Mapped for Mono by the dllmap in ODSWS.dll.config. It succeeds when the
 * name, domain and password match an account of the stand-in account store: the file named by
 * ODSWS_ACCOUNTS, else accounts.txt beside this library; lines "domain:name:full name:password".
 * Otherwise it fails with ERROR_LOGON_FAILURE as the last error.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_LOGON_FAILURE 1326

int LogonUser(const char *lpszUsername, const char *lpszDomain, const char *lpszPassword,
	int dwLogonType, int dwLogonProvider, void **phToken)
{
	char strPath[PATH_MAX];
	char strLine[1024];
	const char *strStore = getenv("ODSWS_ACCOUNTS");
	int bFound = 0;

	if (strStore == NULL)
	{
		Dl_info vInfo;
		dladdr((void *)LogonUser, &vInfo);
		snprintf(strPath, sizeof(strPath), "%s", vInfo.dli_fname);
		snprintf(strLine, sizeof(strLine), "%s/accounts.txt", dirname(strPath));
		snprintf(strPath, sizeof(strPath), "%s", strLine);
		strStore = strPath;
	}

	FILE *pFile = fopen(strStore, "r");
	while (pFile != NULL && !bFound && fgets(strLine, sizeof(strLine), pFile) != NULL)
	{
		strLine[strcspn(strLine, "\r\n")] = '\0';
		if (strLine[0] == '#')
			continue;
		char *strRest = strLine;
		char *strDomain = strsep(&strRest, ":");
		char *strName = strsep(&strRest, ":");
		strsep(&strRest, ":");
		char *strPassword = strRest;
		bFound = strPassword != NULL && strcasecmp(strDomain, lpszDomain) == 0 &&
			strcasecmp(strName, lpszUsername) == 0 && strcmp(strPassword, lpszPassword) == 0;
	}
	if (pFile != NULL)
		fclose(pFile);

	errno = bFound ? 0 : ERROR_LOGON_FAILURE;
	return bFound;
}
