/*
 * Stores recipes as .rcp text files in a per-module folder under the recipe directory, with
 * listing, loading and saving available both in process and through a WCF contract. RecipeService
 * forwards each call to the RecipeFileManager instance, and recipe checks go to the
 * IRecipeFileContext passed to Initialize. The System module's list is published as the RecipeList
 * data item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Torrozo.Common.Util;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.RecipeCenter
{
    public interface IRecipeFileContext
    {
        bool CheckRecipe(string module, string xml, out List<string> reasons);
    }

    public class RecipeFileManager
    {
        private IRecipeFileContext _context;

        public void Initialize(IRecipeFileContext context)
        {
            _context = context;
            // The folder is listed again at each poll, so new files show up without a restart.
            DATA.Subscribe("RecipeList", () => GetRecipes("System", false).ToList());
            LOG.Write("RecipeFileManager initialized");
        }

        public string LoadRecipe(string module, string name, bool needValidation)
        {
            string file = RecipeFile(module, name);
            // A missing recipe yields an empty string rather than an exception.
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public bool SaveRecipe(string module, string name, string content, bool clearBackup, bool notifyUi)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so the first save
                // for a new module works; any failure is logged and returns false.
                Directory.CreateDirectory(PathManager.GetRecipeDir() + module);
                // An existing recipe with the same name is overwritten.
                File.WriteAllText(RecipeFile(module, name), content);
                return true;
            }
            catch (Exception ex)
            {
                LOG.Error("Save recipe " + name, ex);
                return false;
            }
        }

        public IEnumerable<string> GetRecipes(string module, bool includingUsedRecipe)
        {
            string dir = PathManager.GetRecipeDir() + module;
            // Names come back without the .rcp extension, sorted with the default string comparer;
            // a missing module folder gives an empty list.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.rcp").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList() : new List<string>();
        }

        public bool CheckRecipe(string module, string xml, out List<string> reasons)
        {
            return _context.CheckRecipe(module, xml, out reasons);
        }

        private static string RecipeFile(string module, string name)
        {
            // For example, module PM1 and name Etch give Etch.rcp inside the PM1 folder of the
            // recipe directory.
            return Path.Combine(PathManager.GetRecipeDir() + module, name + ".rcp");
        }
    }

    [ServiceContract]
    public interface IRecipeService
    {
        [OperationContract]
        IEnumerable<string> GetRecipes(string module);

        [OperationContract]
        string LoadRecipe(string module, string name);

        [OperationContract]
        bool SaveRecipe(string module, string name, string content);
    }

    /// <summary>
    /// A single service object serves every client and calls may run in parallel; the class keeps
    /// no fields of its own.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RecipeService : IRecipeService
    {
        public IEnumerable<string> GetRecipes(string module)
        {
            return Singleton<RecipeFileManager>.Instance.GetRecipes(module, false);
        }

        public string LoadRecipe(string module, string name)
        {
            return Singleton<RecipeFileManager>.Instance.LoadRecipe(module, name, false);
        }

        public bool SaveRecipe(string module, string name, string content)
        {
            return Singleton<RecipeFileManager>.Instance.SaveRecipe(module, name, content, false, true);
        }
    }
}
