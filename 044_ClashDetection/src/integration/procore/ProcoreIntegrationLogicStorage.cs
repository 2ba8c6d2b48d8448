/*
 * Two loaders adapt ProcoreHelper's callback requests to loader.ILoader. One fetches the available
 * companies; the other fetches the projects of the company it was built with. Each wraps the
 * returned list and its ResultInfo in a LoadResult and passes it to the handler, if one was given.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Procore;
using ralveto;
using Project = amazon.lib.Procore.Project;

namespace integration.procore
{
	public class ProcoreOrganizationsLoader : loader.ILoader<loader.LoadResult<List<Company>>>
	{
    public void Load(Action<loader.LoadResult<List<Company>>> loadHandler)
    {
      ProcoreHelper.RequestOrganizations((ResultInfo result, List<Company> companies) =>
      {
        loadHandler?.Invoke(new loader.LoadResult<List<Company>>(companies, result));
      });
    }
  }

  public class ProcoreProjectsLoader : loader.ILoader<loader.LoadResult<List<Project>>>
  {
    /// <summary>
    /// Fixed at construction, so every Load call asks for projects of this same company.
    /// </summary>
    private Company company;

    public ProcoreProjectsLoader(Company company)
    {
      this.company = company;
    }

    public void Load(Action<loader.LoadResult<List<Project>>> loadHandler)
    {
      ProcoreHelper.RequestProjects(company, (ResultInfo result, List<Project> projects) =>
      {
        loadHandler?.Invoke(new loader.LoadResult<List<Project>>(projects, result));
      });
    }
  }
}
