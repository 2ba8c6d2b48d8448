/*
 * The result of a markup creation session: the issue template, optional texture info, the
 * screenshot texture, the raw markups drawn over the image and over the sheet, and an optional 3D
 * issue position with change data. The constructor only stores the values it is given.
 * PasteFinishTextureData reads screenShotTexture from it.
 */
using issue;
using System.Collections.Generic;
using UnityEngine;

namespace markup.create
{
  public class ReturnData
  {
    public NN<IssueTemplateData> createIssueTemplate;
    public issue.TextureInfo? texture;
    public aux.ITextureObject screenShotTexture;
    public List<IRawData> markupsOverImage;
    public List<IRawData> markupsOverSheet;
    public DataWithChange<Vector3>? issuePosition3D;

    public ReturnData(NN<IssueTemplateData> createIssueTemplate, issue.TextureInfo? texture,
      aux.ITextureObject screenShotTexture, List<IRawData> markupsOverImage, List<IRawData> markupsOverSheet,
      DataWithChange<Vector3>? issuePosition3D)
    {
      this.createIssueTemplate = createIssueTemplate;
      this.texture = texture;
      this.screenShotTexture = screenShotTexture;
      this.markupsOverImage = markupsOverImage;
      this.markupsOverSheet = markupsOverSheet;
      this.issuePosition3D = issuePosition3D;
    }
  }
}
