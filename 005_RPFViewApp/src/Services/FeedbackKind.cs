/*
 * Three feedback categories, Idea, Problem and Other, numbered zero to two.
 */
namespace RPFView.App.Services;

public enum FeedbackKind { Idea, Problem, Other }
